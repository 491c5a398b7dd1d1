using BastionCommonConst;

namespace DriverConfig
{
    public static partial class TConst
    {
        #region Общие настройки
        /// <summary>
        /// Folder name only; the full path is built elsewhere.
        /// </summary>
        public const string ConfigFilePath = "TELNOLIO";                                                 // папка для конфигов на диске C
        public const string ConfigFileName = "BastionConfigurator.xml";                                  // конфиг драйвера на диске C
        public const string ConfigCaptionOne = @"Конфигуратор драйвера";                                   // заголовок (1)
        public const string ConfigCaptionMany = @"Конфигуратор драйверов";                                 // заголовок (2)
        /// <summary>
        /// The leading tabs shift the caption to the right on display; removing them changes its
        /// position.
        /// </summary>
        public const string CommonParamText = "\t\t\t\t\t\t\t\t\t\tОбщие параметры";      // отображаемый заголовок общих параметров
        /// <summary>
        /// Setting key for the focused element; it is static rather than const, so it can be
        /// changed at run time.
        /// </summary>
        public static string FocusedNodes = "FocusedElementWithDrvID";
        #endregion
    }
}
