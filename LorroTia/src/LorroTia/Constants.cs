namespace LorroTia
{
	/// <summary>
	/// Константы типов общих групп
	/// </summary>
	public static class TGroupType
	{
		/// <summary>
		/// Each group type is a distinct bit (1, 2, 4, 8), so several can be OR-ed into one mask;
		/// new types should take the next free power of two, 16.
		/// </summary>
		public const int Lights = 1;
		public const int Inputs = 2;
		public const int LightGroup = 4;
		public const int Outputs = 8;
	}
	/// <summary>
	/// Константы типов сообщения от драйвера
	/// </summary>
	public static class TMessage
	{
		/// <summary>
		/// Нормальный режим
		/// </summary>
		public const int Normal = 1;
		/// <summary>
		/// Полный отказ всех ламп в контроллере
		/// </summary>
		public const int FullFault = 2;
		/// <summary>
		/// Полный отказ половины ламп в контроллере
		/// </summary>
		public const int HalfFault = 3;
		/// <summary>
		/// Перегрев корпуса платы контроллера
		/// </summary>
		public const int Overheat = 4;
		/// <summary>
		/// Нет связи с лампочками
		/// </summary>
		public const int LanternsOffline = 5;
		/// <summary>
		/// Связь с лампочками восстановлена
		/// </summary>
		public const int LanternsOnline = 6;
		/// <summary>
		/// Вскрытие корпуса контроллера
		/// </summary>
		public const int BoxCrack = 7;
		/// <summary>
		/// Закрытие корпуса контроллера
		/// </summary>
		public const int BoxNormal = 8;
		/// <summary>
		/// Ошибка датчика температуры
		/// </summary>
		public const int TemperatureSensorError = 9;
		/// <summary>
		/// Команда не выполнена
		/// </summary>
		public const int CommandNotAccepted = 11;
		/// <summary>
		/// Ошибка соединения с пультом
		/// </summary>
		public const int PanelError = 12;
		/// <summary>
		/// Тревога входа или выхода
		/// </summary>
		public const int InAlarm = 17;
		/// <summary>
		/// Норма входа или выхода
		/// </summary>
		public const int InNormal = 18;
		/// <summary>
		/// Вход отключен
		/// </summary>
		public const int InOff = 19;
		/// <summary>
		/// Разрыв шлейфа
		/// </summary>
		public const int InBreakLine = 20;
		/// <summary>
		/// Короткое замыкание в шлейфе
		/// </summary>
		public const int InShortCircuit = 21;
		/// <summary>
		/// Лампа выключена
		/// </summary>
		public const int LightOff = 22;
		/// <summary>
		/// Тревога лампы
		/// </summary>
		public const int LightAlarm = 23;
		/// <summary>
		/// Пульт отключили
		/// </summary>
		public const int PanelOff = 27;
		/// <summary>
		/// Пульт включили
		/// </summary>
		public const int PanelOn = 28;
		/// <summary>
		/// Инициализация SDK
		/// </summary>
		public const int InitSDK = 29;
		/// <summary>
		/// Реле включено
		/// </summary>
		public const int RelayOn = 52;
		/// <summary>
		/// Реле выключено
		/// </summary>
		public const int RelayOff = 53;
		/// <summary>
		/// Ошибка во время загрузке конфигурации контроллера
		/// </summary>
		public const int ConfigError = 55;
		/// <summary>
		/// Общая ошибка авторизации по HTTP
		/// </summary>
		public const int HTTPAuthErr = 56;
		/// <summary>
		/// Codes are not contiguous: 10, 13 to 16 and 24 to 26 are unused here. Choose new values
		/// outside the listed ones so two events never share a code. These are const, so their
		/// values are compiled into every assembly that uses them; changing one means rebuilding
		/// all of those assemblies.
		/// </summary>
		public const int DigestErr = 57;


		/// <summary>
		/// Codes 57 to 59 have no descriptions, so their meaning rests on the names alone. They
		/// continue the sequence directly after 56.
		/// </summary>
		public const int IPError = 58;
		public const int BadLine = 59;
	}
	/// <summary>
	/// Константы сообщений об ошибках
	/// </summary>
	public static class TMessages
	{
		/// <summary>
		/// These texts name the library files literally. If QuaviRen.dll or DriverConfig.dll is
		/// renamed, the matching text must change with it, or the message points users at the wrong
		/// file.
		/// </summary>
		public const string NoProt = "Не найдена библиотека QuaviRen.dll. Попробуйте переустановить драйвер.";
		public const string NoConfig = "Не найдена библиотека DriverConfig.dll. Попробуйте переустановить драйвер.";
		/// <summary>
		/// This text sends the user back to the configuration page rather than to reinstalling the
		/// driver.
		/// </summary>
		public const string CritError = "Критическая ошибка драйвера. Попробуйте заново настроить конфигурацию.";
	}

	/// <summary>
	/// типы состояний "связи с платой"
	/// </summary>
	public enum TOnlineStatus
	{
		/// <summary>
		/// связь не установлена 
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// всё нормально
		/// </summary>
		Normal = 1,
		/// <summary>
		/// нет связи с платой
		/// </summary>
		Offline = 2,
		/// <summary>
		/// состояние АВАРИЯ
		/// </summary>
		Alarm = 4
	}

	/// <summary>
	/// Константы имён параметров со страницы конфигурации доступа.
	/// </summary>
	public static class TXMLParam
	{
		/// <summary>
		/// IP-адрес сетевой платы АРМ-ОС
		/// </summary>
		public const string IP = "IPAddress";

		/// <summary>
		/// Порт для коммуникации по протоколу http
		/// </summary>
		public const string PortHTTP = "PortHTTP";

		/// <summary>
		/// Порт для управления драйвером по протоколу tcp
		/// </summary>
		public const string PortTCP = "PortTCP";

		/// <summary>
		/// Включен ли режим авторизации при проверке состояния соединения с платой драйвером
		/// </summary>
		public const string ConnectAuthState = "ConnectionAuth";

		/// <summary>
		/// Логин
		/// </summary>
		public const string LoginAuth = "Login";

		/// <summary>
		/// Пароль
		/// </summary>
		public const string PassAuth = "PasswordAuth";

		/// <summary>
		/// Ключ драйвера
		/// </summary>
		public const string DriverKey = "DriverCode";


		/// <summary>
		/// пароль для digest авторизации
		/// </summary>
		public const string PassForDigest = "PassForDigest";

		/// <summary>
		///   Писать ли данные по коммуникации в лог
		/// </summary>
		public const string WriteLog = "WriteLog";
	}
}
