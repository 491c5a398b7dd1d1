using System.Xml;

namespace DriverConfig
{
    /// <summary>
    /// Параметр устройства: идентификатор, значение, отображаемое имя и узел шаблона
    /// </summary>
    public class TParam
    {
        public string ID;
        public string Value;
        public string VisibleName;
        public XmlNode XMLNode;

        public TParam(string AID, string AValue, string AVisibleName)
        {
            ID = AID;
            Value = AValue;
            VisibleName = AVisibleName;
        }
    }

    /// <summary>
    /// Тип редактора параметра в таблице свойств
    /// </summary>
    public enum TEditorType
    {
        StandardEditor,
        DefName,
        FilePath,
        DirPath,
        Password,
        Calc
    }
}
