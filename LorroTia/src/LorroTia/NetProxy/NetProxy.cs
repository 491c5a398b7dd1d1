namespace LorroTia.NetProxy
{
	/// <summary>
	/// Тип сетевых сообщений
	/// </summary>
	public enum NetMsgType
	{
		/// <summary>
		/// Тип сообщения - запрос
		/// </summary>
		Query = 0x00,

		/// <summary>
		/// Тип сообщения - ответ
		/// </summary>
		Answer = 0x01
	}
	/// <summary>
	/// Типы сетевых запросов
	/// </summary>
	public enum NetRequestType
	{
		/// <summary>
		/// Zero is the default value of this enum, so an unassigned NetRequestType field reads as
		/// GetDriverConfig.
		/// </summary>
		GetDriverConfig = 0x00,
		/// <summary>
		/// ворпос о состояниях
		/// </summary>
		GetDevStates = 0x01,
		/// <summary>
		/// Values are set explicitly; add new requests with fresh numbers and never reuse these.
		/// </summary>
		RestartController = 0x02,
	}

}
