using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DriverConfig
{
    /// <summary>
    /// Holds the results of one export pass: the XML tree plus the lists that are post-processed
    /// after the tree is built.
    /// </summary>
    public class TExportHelper
    {
        /// <summary>
        /// Корневой элемент XML
        /// </summary>
        public XElement XMLTree { get; private set; }

        /// <summary>
        /// Список групп данного драйвера для которых необходимо переименовать имена потом
        /// </summary>
        public List<Tuple<int, TDeviceNodeData>> GroupList { get; private set; }

        /// <summary>
        /// Список XML-нод устройств
        /// </summary>
        public readonly List<Tuple<XElement, TDeviceNodeData>> DevicesXMLNodeList;

        /// <summary>
        /// Список GUO-групп которые нужно переименовать
        /// </summary>
        public readonly List<Tuple<int, int, bool>> GUOGroupList;

        /// <summary>
        /// The lists are stored by reference, not copied, so the caller and this helper share the
        /// same instances.
        /// </summary>
        public TExportHelper(XElement AXMLTree, List<Tuple<int, TDeviceNodeData>> AGroupList, List<Tuple<XElement, TDeviceNodeData>> ADevicesXMLNodeList, List<Tuple<int, int, bool>> AGUOGroupList)
        {
            XMLTree = AXMLTree;
            GroupList = AGroupList;
            DevicesXMLNodeList = ADevicesXMLNodeList;
            GUOGroupList = AGUOGroupList;
        }

    }
}
