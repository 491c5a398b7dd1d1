using System.IO.Compression;
using System.Xml.Serialization;

namespace DriverConfig
{
    /// <summary>
    /// Информация о нодах которые необходимо добавить.
    /// </summary>
    public class TAddOrChangeItem
    {
        /// <summary>
        /// Данные становленные в ноду
        /// </summary>
        public TDeviceNodeData DeviceNodeData;

        /// <summary>
        /// Нода в которую будет вставлена текущая нода или для текущей ноды будет создана новая подObj
        /// </summary>
        public readonly TAddOrChangeItem ParentJustNowAddedNode;

        /// <summary>
        /// Информация из XML, на основании которой была добавлена нода
        /// </summary>
        public readonly System.Xml.XmlNode XMLNode;

        /// <summary>
        /// Устройство, за номера которого будут приниматься ID этой ноды и ее дочерних нод 
        /// </summary>
        public TDeviceNodeData ParentDeviceNodeForIDs;

        /// <summary>
        /// The parent item is fixed at construction, while DeviceNodeData and
        /// ParentDeviceNodeForIDs stay writable and can be reassigned later.
        /// </summary>
        public TAddOrChangeItem(TDeviceNodeData ADeviceNodeData, TAddOrChangeItem AParentJustNowAddedNode, System.Xml.XmlNode AXMLNode)
        {
            DeviceNodeData = ADeviceNodeData;
            ParentJustNowAddedNode = AParentJustNowAddedNode;
            XMLNode = AXMLNode;
        }

        /// <summary>
        /// Функция возвращает значение тэга &lt;Param&gt;, если внутри XMLNode объявлен &lt;Param&gt; с именем ID
        /// </summary>
        public string GetID()
        {            
            // The <Params> block is looked for directly under XMLNode first, then under its child
            // <Node>; if neither exists the result is null and an empty string is returned.
            var ParamsXMLElement = XMLNode["Params"] != null ? XMLNode["Params"]?["Param"] : XMLNode["Node"]?["Params"]?["Param"];

            // Only the first <Param> is checked, and it must carry an ID attribute whose value is
            // literally "ID"; otherwise an empty string is returned, never null.
            if (ParamsXMLElement?.Attributes["ID"]?.Name == "ID" && ParamsXMLElement?.Attributes["ID"]?.Value == "ID")
                return ParamsXMLElement.InnerText;
            else
                return "";
        }


        /// <summary>
        /// Returns null when XMLNode is null or has no Address attribute.
        /// </summary>
        public string GetAddr()
        {
            return XMLNode?.Attributes["Address"]?.Value;
        }

        public string GetDevType()
        {
            // Returns null when XMLNode is null or has no DevType attribute.
            return XMLNode?.Attributes["DevType"]?.Value;
        }

        /// <summary>
        /// Если были проставлены ID, то их нужно проставить по-новому
        /// </summary>
        public void ChangeParent(TDeviceNodeData AParentDeviceNodeForIDs)
        {            
            // Only stores the new device; no IDs are recalculated here, so callers must renumber
            // afterwards.
            ParentDeviceNodeForIDs = AParentDeviceNodeForIDs;            
        }
    }
}
