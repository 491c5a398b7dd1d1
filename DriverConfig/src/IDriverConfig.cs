using System.Collections.Generic;
using Jaldevan.Bastion.Com;

namespace DriverConfig
{
    /// <summary>
    /// Интерфейс конфигуратора драйвера
    /// </summary>
    public interface IDriverConfig
    {
        bool Show(IBCore ACore, int ADrvID);

        void ShowMessage(string AText, string ACaption, byte AMessageBoxIcon);
    }

    /// <summary>
    /// Конфигуратор с загруженной конфигурацией и сообщениями с кнопками
    /// </summary>
    public interface IDriverConfigExt : IDriverConfig
    {
        bool Show(IBCore ACore, int ADrvID, string ANewConfig);

        byte ShowMessage(string AText, string ACaption, byte AMessageBoxIcon, byte AMessageButton);
    }

    /// <summary>
    /// Конфигуратор с конфигурациями всех драйверов
    /// </summary>
    public interface IDriverConfigVer3 : IDriverConfigExt
    {
        bool Show(IBCore ACore, int ADrvID, Dictionary<int, string> AAllDriversConfig);
    }
}
