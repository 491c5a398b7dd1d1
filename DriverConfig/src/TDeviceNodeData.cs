/*
 * Builds an in-memory device tree for a WinForms configuration form by pairing each stored
 * IBSubDevice with the XML template element that describes it. TParsedElement reads one template
 * element's attributes into typed settings, with defaults for anything missing. TDeviceNodeData is
 * a tree node that is also the list of its own children. Its constructor creates or adopts a
 * sub-device, attaches itself to its parent, and then calls GetData, which recursively builds
 * child nodes for stored children that match a template, adds any missing DefaultNode entries, and
 * loads parameters and group membership. SaveXMLParams and SaveGroups write parameters and group
 * membership back to the sub-device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BastionCommonConst;
using TelnoLio.Bastion.IKDv2;
using Jaldevan.Bastion.Com;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;

namespace DriverConfig
{
    /// <summary>
    /// Typed view of one template element; every value is fixed in the constructor except DevType
    /// and IconIndex, which stay writable.
    /// </summary>
    public class TParsedElement
    {
        /// <summary>
        /// True for elements named DefaultNode or Nodes; when the constructor gets a null node,
        /// this and every other field keep their initializers.
        /// </summary>
        public readonly bool IsDefaultNode = false;

        public readonly string Name = "Устройство";
        public readonly string Description;
        public int DevType = 5;
        public readonly int Address = 0;
        public readonly int MaxAddr = 1;
        public readonly int MaxChildCount;
        public readonly bool IsVisible = true;
        public int IconIndex = 5;
        public readonly XmlNode XMLNode;
        public readonly List<int> ListOfGroups = new List<int>();
        public readonly int GroupFilterID = -1;
        public readonly int GroupID = -1;
        public readonly int SubDevGroupID;
        public readonly bool GroupReadOnly;
        public readonly bool GroupIsShowSort;
        public readonly bool IsMonopolyInGroup;
        public readonly bool IsAddDel = true;
        public readonly int NodeTypeID;
        public readonly string NodeParamID;

        /// <summary>
        /// Numeric attributes go through int.Parse and the boolean ones (except IsVisible) through
        /// Boolean.Parse, so a malformed value throws out of the constructor with no local catch.
        /// </summary>
        public TParsedElement(XmlNode AXMLNode)
        {
            XMLNode = AXMLNode;

            if (XMLNode == null)
                return;

            // Name matching is case-sensitive here, while the group and param child lookups below
            // compare lower-cased names.
            IsDefaultNode = AXMLNode.Name == "DefaultNode" || AXMLNode.Name == "Nodes";
            if (AXMLNode.Attributes["DevType"] != null) DevType = int.Parse(AXMLNode.Attributes["DevType"].Value);
            if (AXMLNode.Attributes["Name"] != null) Name = AXMLNode.Attributes["Name"].Value;
            // Runs after the Name attribute is read, so a default taken from a Name list parameter
            // in the element's Params overrides that attribute.
            RecursiveSearchNameFromList(AXMLNode.ChildNodes, ref Name);

            // Elements directly under ConfigTemplate get a fixed description; otherwise the
            // Description attribute is used, falling back to Name, which by now may come from the
            // Name list parameter.
            if (AXMLNode.ParentNode.Name == "ConfigTemplate")
                Description = "Драйвер";
            else if (AXMLNode.Attributes["Description"] != null)
                Description = AXMLNode.Attributes["Description"].Value;
            else
                Description = Name;

            if (AXMLNode.Attributes["Address"] != null) Address = int.Parse(AXMLNode.Attributes["Address"].Value);
            if (AXMLNode.Attributes["MaxAddr"] != null) MaxAddr = int.Parse(AXMLNode.Attributes["MaxAddr"].Value);
            if (AXMLNode.Attributes["MaxChildCount"] != null)
                MaxChildCount = int.Parse(AXMLNode.Attributes["MaxChildCount"].Value);
            // Boolean.TryParse sets its out value to false when it fails, so the failure branch
            // restores true; an unparsable value therefore counts as visible.
            if (AXMLNode.Attributes["IsVisible"] != null)
                if (!Boolean.TryParse(AXMLNode.Attributes["IsVisible"].Value.ToLower(), out IsVisible)) IsVisible = true;

            // Same precedence as Description: ConfigTemplate children get icon 26, then the
            // IconIndex attribute is used, and otherwise the icon follows DevType.
            if (AXMLNode.ParentNode.Name == "ConfigTemplate")
                IconIndex = 26;
            else if (AXMLNode.Attributes["IconIndex"] != null)
                IconIndex = int.Parse(AXMLNode.Attributes["IconIndex"].Value);
            else
                IconIndex = DevType;
            if (AXMLNode.Attributes["GroupFilterID"] != null)
                GroupFilterID = int.Parse(AXMLNode.Attributes["GroupFilterID"].Value);
            if (AXMLNode.Attributes["SubDevGroupID"] != null)
                SubDevGroupID = int.Parse(AXMLNode.Attributes["SubDevGroupID"].Value);
            if (AXMLNode.Attributes["NodeTypeID"] != null)
                NodeTypeID = int.Parse(AXMLNode.Attributes["NodeTypeID"].Value);
            if (AXMLNode.Attributes["IsAddDel"] != null)
                IsAddDel = Boolean.Parse(AXMLNode.Attributes["IsAddDel"].Value.ToLower());
            // A comma-separated list such as "1,2,5" becomes [1,2,5]; int.Parse accepts
            // surrounding spaces, but an empty entry from "1,,2" throws.
            if (AXMLNode.Attributes["Groups"] != null)
            {
                string[] split = AXMLNode.Attributes["Groups"].Value.Split(',');
                for (int i = 0; i < split.Length; i++)
                    ListOfGroups.Add(int.Parse(split[i]));
            }

            if (AXMLNode.ChildNodes.Count > 0)
            {
                for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
                {
                    // Only the first child whose name is "group" in any case is read; without one,
                    // GroupID stays -1, and LoadGroups and SaveGroups then do nothing.
                    if (AXMLNode.ChildNodes[i].Name.ToLower() == "group")
                    {
                        if (AXMLNode.ChildNodes[i].Attributes["GroupID"] != null)
                            GroupID = int.Parse(AXMLNode.ChildNodes[i].Attributes["GroupID"].Value);
                        if (AXMLNode.ChildNodes[i].Attributes["ReadOnly"] != null)
                            GroupReadOnly = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["ReadOnly"].Value.ToLower());
                        if (AXMLNode.ChildNodes[i].Attributes["IsShowSort"] != null)
                            GroupIsShowSort = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsShowSort"].Value.ToLower());
                        if (AXMLNode.ChildNodes[i].Attributes["IsMonopolyChild"] != null)
                            IsMonopolyInGroup = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsMonopolyChild"].Value.ToLower());
                        
                        break;
                    }
                }
            }
            if (AXMLNode.Attributes["NodeParamID"] != null)
                NodeParamID = AXMLNode.Attributes["NodeParamID"].Value;
        }

        /// <summary>
        /// Walks Params and ParamGroup containers at any depth looking for a list-typed param with
        /// ID "Name", and writes a value through AName when it finds one.
        /// </summary>
        private void RecursiveSearchNameFromList(XmlNodeList AChildList, ref string AName)
        {
            foreach (XmlNode childXmlNode in AChildList)
            {
                // Container elements are descended into; other element names are skipped.
                if (childXmlNode.Name.ToLower() == "params" ||
                    childXmlNode.Name.ToLower() == "paramgroup")
                    RecursiveSearchNameFromList(childXmlNode.ChildNodes, ref AName);

                else if (childXmlNode.Name.ToLower() == "param" &&
                         (childXmlNode.Attributes != null && childXmlNode.Attributes["ID"] != null && childXmlNode.Attributes["ID"].Value == "Name") &&
                         (childXmlNode.Attributes != null && childXmlNode.Attributes["Type"] != null && childXmlNode.Attributes["Type"].Value.ToLower() == "list"))
                {
                    // A list entry flagged IsDefault="true" wins; if it has no Value attribute,
                    // AName keeps its current value.
                    foreach (XmlNode node in childXmlNode.ChildNodes)
                    {
                        if ((node.Attributes != null && node.Attributes["IsDefault"] != null &&
                             node.Attributes["IsDefault"].Value.ToLower() == "true"))
                        {
                            // The default entry's Value attribute is used.
                            AName = node.Attributes["Value"]?.Value ?? AName;
                            // This return ends only the current recursion level, so the caller's
                            // loop over its own list goes on.
                            return;
                        }
                    }

                    // Without a flagged default, the first list entry's Value is used;
                    // XmlNodeList's indexer gives null on an empty list, and the ?. covers that
                    // case.
                    if (childXmlNode.ChildNodes[0]?.Attributes != null && childXmlNode.ChildNodes[0].Attributes["Value"] != null)
                        AName = childXmlNode.ChildNodes[0].Attributes["Value"].Value;
                }
            }
        }
    }

    /// <summary>
    /// Хранение данных дерева устройств.
    /// </summary>
    public class TDeviceNodeData : List<TDeviceNodeData>
    {
        /// <summary>
        /// Sub-device in the stored configuration that this node stands for; the constructor
        /// creates it under the parent's sub-device when none is passed in.
        /// </summary>
        public IBSubDevice BSubDevice;

        public string Name { get; set; }

        /// <summary>
        /// Form that supplies the parameter helpers and the re-save list used during loading.
        /// </summary>
        private readonly ConfigForm FMainForm;
        public readonly List<TParam> Params = new List<TParam>();
        public readonly List<TParsedElement> AddingList = new List<TParsedElement>();
        /// <summary>
        /// Members of this node's device group, built by LoadGroups and written back by SaveGroups;
        /// the order of this list sets IndexInGroup on save.
        /// </summary>
        public readonly List<TDeviceNodeData> GroupedList = new List<TDeviceNodeData>();
        public TDeviceNodeData Parent;
        public bool IsChanged; 
        public TreeNode TreeNode;
        public int Addr;
        public readonly string Description;
        /// <summary>
        /// Position read from the IndexInGroup parameter; -1 means it has not been read.
        /// </summary>
        public int IndexInGroup = -1;
        public int DevType;

        public readonly TParsedElement ParsedElement;

        /// <summary>
        /// Информация о привязке ноды к группам.
        /// </summary>				
        public IBHWOPSGroupInfo OPSGroupInfo;

        /// <summary>
        /// Order matters: the sub-device is set up first, then the node is added to Parent, and
        /// only then does GetData build children, which look up siblings through Parent and the
        /// driver root.
        /// </summary>
        public TDeviceNodeData(ConfigForm AMainForm, TDeviceNodeData AParent, IBSubDevice ABSubDevice, XmlNode AXMLNode, CancellationToken ACancel, bool AIsChanged = false, int AAddr = -1, string AName = "", bool AIsLoadConfigOnStart = false)
        {
            // When cancellation is already requested, the instance keeps its defaults (no
            // sub-device, no tree node) and never joins its parent's list.
            if (ACancel.IsCancellationRequested) return;

            FMainForm = AMainForm;
            Parent = AParent;
            IsChanged = AIsChanged;
            BSubDevice = ABSubDevice;
            TreeNode = new TreeNode();
            ParsedElement = new TParsedElement(AXMLNode);
            // New device: the address is taken from AAddr if it is not -1; otherwise a template
            // Address of 0 means the first free address, and any other template address is used
            // unless a sibling already holds it.
            if (BSubDevice == null)
            {
                if (Parent != null)
                    BSubDevice = Parent.BSubDevice.AddChild(ParsedElement.DevType, true);
                if (AAddr != -1)
                    BSubDevice.Address = AAddr;
                else if (ParsedElement.Address == 0)
                    BSubDevice.Address = GetFirstFreeAddr();
                else
                {
                    BSubDevice.Address = ParsedElement.Address;
                        
                    // This node is not yet in Parent's list here, so the check sees only the
                    // siblings and not the node itself.
                    if (Parent != null && Parent.GetChildByAddr((BSubDevice.Address)) != null)
                        BSubDevice.Address = GetFirstFreeAddr();
                }
                Addr = BSubDevice.Address;
                BSubDevice.DevType = ParsedElement.DevType;
                BSubDevice.Name = GetDefaultName(AName, AIsLoadConfigOnStart);
                BSubDevice.Visible = ParsedElement.IsVisible;
            }
            // Both paths converge here: for an adopted device, name, address and type come from
            // the stored sub-device, not from the template.
            Name = BSubDevice.Name;
            Addr = BSubDevice.Address;
            DevType = BSubDevice.DevType;
            // Adds this node to the parent's child list, which is how recursive construction from
            // GetData links up the tree.
            if (Parent != null)
                Parent.Add(this);
            TreeNode.Tag = this;
            TreeNode.Text = BSubDevice.Name;
		    Description = ParsedElement.Description;
		    TreeNode.ImageIndex = ParsedElement.IconIndex;
            // Setting SelectedImageIndex to the same icon keeps the image unchanged when the node
            // is selected.
            TreeNode.SelectedImageIndex = TreeNode.ImageIndex;
            GetData(AXMLNode, ACancel);
            // Runs after the whole subtree has been loaded.
            FMainForm.FillAllParams(this);
        }

        /// <summary>
        /// Placeholder entry with only a display name; ParsedElement, the sub-device and the tree
        /// node stay null.
        /// </summary>
        public TDeviceNodeData()
        {
            Name = "[не выбрано]";
        }

        /// <summary>
        /// Ищет в списке параметров параметр по его ID
        /// </summary>
        public TParam GetParamByID(string AParamID)
        {
            // Linear search that returns the first param with that ID, or null.
            for (int i = 0; i < Params.Count; i++)
                if (Params[i].ID == AParamID) return Params[i];
            return null;
        }

        /// <summary>
        /// An AName that is not empty takes precedence over the template name; an empty result
        /// falls back to the device type name plus the address.
        /// </summary>
        public string GetDefaultName(string AName = "", bool AIsLoadConfigOnStart = false)
        {
            string resultName;
            string currentName = ParsedElement.Name;
            if (AName != "")
                currentName = AName;
            
            if (currentName != "")
            {
                resultName = currentName;
                // When loading an existing configuration, the name is used as given; placeholder
                // substitution happens only for newly created nodes.
                if (!AIsLoadConfigOnStart)
                {
                    string nodeNameBegin = currentName;
                    int iterNextDeviceSign = -1;
                    // если нашли знак %
                    while (resultName.IndexOf("%", iterNextDeviceSign + 1, StringComparison.Ordinal) >= 0)
                    {
                        // The scan runs over resultName, which never changes, while substitutions
                        // go into nodeNameBegin, so positions found here stay valid from one pass
                        // to the next.
                        iterNextDeviceSign = resultName.IndexOf("%", iterNextDeviceSign + 1, StringComparison.Ordinal);
                        int spaceIter;
                        if (iterNextDeviceSign + 1 > resultName.Length)
                            spaceIter = resultName.Length;
                        else
                            spaceIter = resultName.IndexOf(" ", iterNextDeviceSign + 1, StringComparison.Ordinal);
                        if (spaceIter == -1)
                            spaceIter = resultName.Length;
                        // The token runs from "%" to the next space or the end of the string and
                        // is upper-cased, e.g. "Zone %AA" gives "%AA".
                        string curNameSubDev = resultName.Substring(iterNextDeviceSign, spaceIter - iterNextDeviceSign).ToUpper();
                        // A "%" with no letter after it is left as it is.
                        if (curNameSubDev.Length < 2) continue;

                        // The letter after "%" becomes its index in A–Z (A=0, B=1, …) and is
                        // passed with this node to TConst.GetSomeParentAddr; a non-letter gives
                        // -1.
                        int findLevel =
                            TConst.GetSomeParentAddr("ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(curNameSubDev[1].ToString(), StringComparison.Ordinal),
                                              this);
                        // Counts how often the letter repeats and cuts the token to that length,
                        // e.g. "%AA" has length 2, while "%A1" is cut to "%A" with length 1.
                        int length = 1;
                        while (curNameSubDev.Length > length + 1 && curNameSubDev[length + 1] == curNameSubDev[1]) length++;
                        curNameSubDev = curNameSubDev.Substring(0, length + 1);
                        string strFormat = "0";
                        // The number is left-padded with zeros to the repeat count; if "%AA"
                        // yields 7, it is replaced by "07", so "Zone %AA" becomes "Zone 07".
                        string strLevel = findLevel.ToString().PadLeft(length, strFormat.ToCharArray()[0]);
                        nodeNameBegin = nodeNameBegin.Replace(curNameSubDev, strLevel);
                    }
                    resultName = nodeNameBegin;
                }
            }
            else
                resultName = TConst.GetDevTypeByID(DevType) + " " + Addr.ToString();
            return resultName;
        }

        /// <summary>
        /// Recomputed on every access by walking up the Parent chain.
        /// </summary>
        public TDeviceNodeData Driver { get => GetDriver(); }

        /// <summary>
        /// The root of the chain is the node whose Parent is null; a node with no parent is its own
        /// driver.
        /// </summary>
        public TDeviceNodeData GetDriver()
        {
            TDeviceNodeData result = this;
            while (result.Parent != null) result = result.Parent;
            return result;
        }

        /// <summary>
        /// Returns the lowest address of 1 or more that no sibling uses, e.g. 3 when the siblings
        /// use 1, 2 and 4; returns 0 when there is no parent.
        /// </summary>
        private int GetFirstFreeAddr()
        {
            int result = 0;
            if (Parent != null)
            {
                do
                {
                    result++;
                }
                while (Parent.GetChildByAddr((result)) != null);
            }

            return result;
        }

        /// <summary>
        /// Checks direct children only and returns the first one with a matching Addr.
        /// </summary>
        private TDeviceNodeData GetChildByAddr(int AAddr)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Addr == AAddr)
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// Detaches this node both from the stored hierarchy and from the parent's child list, so
        /// it needs a parent on both sides.
        /// </summary>
        public void Remove()
        {
            BSubDevice.ParentDevice.RemoveChild(BSubDevice);
            // With an argument this calls List<T>.Remove(item), not the parameterless method it is
            // in.
            Parent.Remove(this);
        }

        /// <summary>
        /// Any exception is logged with the node name and stops the remaining loading steps, which
        /// can leave a partially loaded node.
        /// </summary>
        private void GetData(XmlNode AXMLNode, CancellationToken ACancel)
        {
            try
            {
                // Each stored child becomes a node only if a template element under AXMLNode
                // matches it; constructing the child attaches it to this node.
                if (BSubDevice != null)
                {
                    IBUnknownList unknownList = BSubDevice.Childs;
                    for (int i = 0; i < unknownList.Count; i++)
                    {
                        var node = unknownList[i] as IBSubDevice;
                        // The child's own matched template is passed down, so the recursion
                        // follows the template and the stored tree together.
                        XmlNode tempNode = GetTemplateFromDBNode(node, AXMLNode);
                        if (tempNode != null) new TDeviceNodeData(FMainForm, this, node, tempNode, ACancel);
                        else if ((node).DevType != 42)
                        {
                            // A stored child with no template, other than type 42, is logged,
                            // removed from its parent device, and the driver is queued for
                            // re-saving.
                            TLogCommonFunc.ErrorMes("Отладка: не найден шаблон для ноды "+ node.Name);
                            if (node.ParentDevice != null)
                            {
                                node.ParentDevice.RemoveChild(node);
                                FMainForm.AddToListIsNeedReSaveForChangedTemplate(Driver);
                            }
                        }
                    }
                }
                // Template steps come after the stored children, so DefaultNode checks see the
                // children already built.
                GetFramesFromTemplate(AXMLNode);
                LoadXMLParams(AXMLNode);
                LoadGroups();
            }
            catch (Exception ex)
            {
                TLogCommonFunc.ErrorMes("Ошибка загрузки устройства " + Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the DefaultNode or Node child whose DevType equals the device's; among those, the
        /// first that passes the checks below is returned, otherwise null.
        /// </summary>
        private XmlNode GetTemplateFromDBNode(IBSubDevice ABSubDevice, XmlNode AXMLNode)
        {
            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
            {
                XmlNode childNode = AXMLNode.ChildNodes[i];
                if ((childNode.Name == "DefaultNode" || childNode.Name == "Node") &&
                    childNode.Attributes["DevType"] != null &&
                    int.Parse(childNode.Attributes["DevType"].Value) == ABSubDevice.DevType &&
                    AXMLNode.Attributes != null)
                {
                    // With a NodeParamID, the template matches only when the device's stored value
                    // of that param equals the Default given in the template's first Params
                    // element.
                    if (childNode.Attributes["NodeParamID"] != null &&
                        childNode.Attributes["NodeParamID"].Value != "")
                    {
                        string nodeParamId = childNode.Attributes["NodeParamID"].Value;
                        string referenceValue = "";

                        // The Default is looked up in Param entries directly under Params or one
                        // ParamGroup level down, matching their Name attribute against the id; the
                        // first Params element ends the search.
                        foreach (XmlNode childNode2 in childNode.ChildNodes)
                        {
                            if (childNode2.Name == "Params" && referenceValue == "")
                            {
                                foreach (XmlNode childNode3 in childNode2.ChildNodes)
                                {
                                    if (referenceValue == "")
                                    {
                                        switch (childNode3.Name)
                                        {
                                            case "Param":
                                                if (childNode3.Attributes != null &&
                                                    childNode3.Attributes["Name"] != null &&
                                                    childNode3.Attributes["Default"] != null)
                                                    if (childNode3.Attributes["Name"].Value == nodeParamId)
                                                        referenceValue = childNode3.Attributes["Default"].Value;
                                                break;
                                            case "ParamGroup":
                                                for (int j = 0; j < childNode3.ChildNodes.Count; j++)
                                                {
                                                    if (childNode3.ChildNodes[j].Attributes != null &&
                                                        childNode3.ChildNodes[j].Attributes["Name"] != null &&
                                                        childNode3.ChildNodes[j].Attributes["Default"] != null)
                                                        if (childNode3.ChildNodes[j].Attributes["Name"].Value == nodeParamId)
                                                            referenceValue = childNode3.ChildNodes[j].Attributes["Default"].Value;
                                                }
                                                break;
                                        }
                                    }
                                }
                                break;
                            }
                        }

                        // An empty reference value means no Default was found, so this candidate
                        // cannot match.
                        if (referenceValue != "")
                            if ((ABSubDevice.SpecificParams as IBSpecificParams).ReadStr(nodeParamId) == referenceValue)
                                return childNode;
                    }
                    else
                    {
                        // обрабатываемый элемент является мульти-нодой или Диапазоном
                        if (AXMLNode.Attributes["Count"] != null) return childNode;

                        // A candidate with MaxAddr matches any address, as does any candidate when
                        // the parent template has a Count attribute.
                        if (childNode.Attributes["MaxAddr"] != null) return childNode;

                        // Otherwise only a fixed Address equal to the device's address matches; a
                        // candidate with none of these attributes never matches.
                        if (childNode.Attributes["Address"] != null)
                            if (int.Parse(childNode.Attributes["Address"].Value) == ABSubDevice.Address)
                                return childNode;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// DefaultNode entries are made to exist as children, while Node entries are collected into
        /// AddingList as the types that can be added.
        /// </summary>
        private void GetFramesFromTemplate(XmlNode AXMLNode)
        {            
            foreach (XmlNode childXmlNode in AXMLNode.ChildNodes)
            {
                if (childXmlNode.Name == "DefaultNode")
                {
                    if (AXMLNode.Attributes["Count"] == null)
                        AddDefaultNodeIfNotExists(childXmlNode);
                    else
                    { 
                        // With Count on the parent template the existence check runs that many
                        // times; each call checks again, so a node created in an earlier pass
                        // counts as existing in later ones.
                        for (int i = 0; i < int.Parse(AXMLNode.Attributes["Count"].Value); i++)
                            AddDefaultNodeIfNotExists(childXmlNode);
                    }
                }
                else if (childXmlNode.Name == "Node")
                {                    
                    // Node entries are skipped only when IsAddDel parses as false; an unparsable
                    // value makes bool.Parse throw into GetData's catch.
                    bool isAddDel = true;
                    if (childXmlNode.Attributes != null && childXmlNode.Attributes["IsAddDel"] != null)
                        isAddDel = bool.Parse(childXmlNode.Attributes["IsAddDel"].Value);
                    if (isAddDel)
                        AddingList.Add(new TParsedElement(childXmlNode));
                }
            }        
        }

        /// <summary>
        /// Creates the DefaultNode child unless a child of the same DevType already exists (at the
        /// same address, if the template gives one).
        /// </summary>
        private void AddDefaultNodeIfNotExists(XmlNode AXMLNode)
        {
            // Despite its name, true means the node is missing and must be created; without a
            // DevType attribute, it is always created.
            bool existsFlag = true;
            if (AXMLNode.Attributes["DevType"] != null)
            {
                int devType = int.Parse(AXMLNode.Attributes["DevType"].Value);
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].DevType == devType)
                    {
                        if (AXMLNode.Attributes["Address"] != null)
                        {
                            if (int.Parse(AXMLNode.Attributes["Address"].Value) == this[i].Addr)
                            {
                                existsFlag = false;
                                break;
                            }
                        }
                        else
                        {
                            existsFlag = false;
                            break;
                        }
                    }
                }
            }
            if (existsFlag)
            {
                // The new token source is never cancelled, so the new node loads completely; it is
                // marked as changed and gets a fresh sub-device under this one.
                CancellationTokenSource cancelToken = new CancellationTokenSource();
                new TDeviceNodeData(FMainForm, this, null, AXMLNode, cancelToken.Token, true); 
            }
        }

        /// <summary>
        /// Flattens nested ParamGroup elements into (ID, Name) pairs in document order; a missing
        /// attribute yields null in that slot.
        /// </summary>
        private List<Tuple<string, string>> GetParamsFromTemplate(XmlNode AXMLNode)
        {
            List<Tuple<string, string>> result = new List<Tuple<string, string>>();
            foreach (XmlNode childXmlNode in AXMLNode.ChildNodes)
            { 
                if (childXmlNode.Name == "Param")
                    result.Add(new Tuple<string, string>(childXmlNode.Attributes["ID"]?.Value, childXmlNode.Attributes["Name"]?.Value));
                else if (childXmlNode.Name == "ParamGroup")
                    result.AddRange(GetParamsFromTemplate(childXmlNode));
            }
            return result;
        }

        /// <summary>
        /// Загружает XML-элемент "Params"
        /// </summary>
        private void LoadXMLParams(XmlNode AXMLNode)
        {
            // Params only grows here, so this runs once per node, from the constructor.
            if (BSubDevice != null)
            {
                bool nameCheck = false;
                bool devTypeCheck = false;
                bool addressCheck = false;
                bool indexInGroupCheck = false;
                bool idCheck = false;

                //загружаем параметры из БД к TParam
                foreach (XmlNode childXmlNode in AXMLNode.ChildNodes)
                {
                    if (childXmlNode.Name == "Params")
                    {
                        // Reads from the sub-device happen between BeginUpdate and EndUpdate, and
                        // the finally makes sure EndUpdate runs even if a read throws.
                        var paramsList = GetParamsFromTemplate(childXmlNode);
                        (BSubDevice.SpecificParams as IBSpecificParams).BeginUpdate();
                        try
                        {
                            for (int i = 0; i < paramsList.Count; i++)
                            {
                                string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr(paramsList[i].Item1);
                                // Template params with no stored value are not added, so Params
                                // holds only values that really exist on the device.
                                if (strValue != "")
                                {
                                    Params.Add(new TParam(paramsList[i].Item1, strValue, paramsList[i].Item2));
                                    if (paramsList[i].Item1 == "Name") nameCheck = true;
                                    if (paramsList[i].Item1 == "DevType") devTypeCheck = true;
                                    if (paramsList[i].Item1 == "Address") addressCheck = true;
                                    if (paramsList[i].Item1 == "IndexInGroup") indexInGroupCheck = true;
                                    if (paramsList[i].Item1 == "ID") idCheck = true;
                                }
                            }
                        }
                        finally
                        {
                            (BSubDevice.SpecificParams as IBSpecificParams).EndUpdate();
                        }
                    }
                }
                
                // These five built-in params are added from storage only if the template loop did
                // not already add them, which avoids duplicates.
                if (nameCheck == false)
                {
                    string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("Name");
                    if (strValue != "")
                        Params.Add(new TParam("Name", strValue, "Название"));
                }
                if (addressCheck == false)
                {
                    string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("Address");
                    if (strValue != "")
                        Params.Add(new TParam("Address", strValue, "Адрес"));
                }
                if (devTypeCheck == false)
                {
                    string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("DevType");
                    if (strValue != "")
                        Params.Add(new TParam("DevType", strValue, "Тип устройства"));
                }
                if (indexInGroupCheck == false)
                {
                    string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("IndexInGroup");
                    if (strValue != "")
                        Params.Add(new TParam("IndexInGroup", strValue, "IndexInGroup"));
                }
                if (idCheck == false)
                {
                    string strValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("ID");
                    if (strValue != "")
                        Params.Add(new TParam("ID", strValue, "Уникальный идентификатор"));
                }
            }
        }

        /// <summary>
        /// Сохраняет XML-элемент "Params" 
        /// </summary>
        public void SaveXMLParams()
        {
            // Writes every param with an ID that is not empty back to the sub-device as one update
            // batch; unlike loading, empty values are written too.
            if (BSubDevice != null)
            {
                (BSubDevice.SpecificParams as IBSpecificParams).BeginUpdate();
                try
                {
                    for (int i = 0; i < Params.Count; i++)
                        if (Params[i].ID != "")
                            (BSubDevice.SpecificParams as IBSpecificParams).WriteStr(Params[i].ID, Params[i].Value);
                }
                finally
                {
                    (BSubDevice.SpecificParams as IBSpecificParams).EndUpdate();
                }
            }
        }

        /// <summary>
        /// Rebuilds GroupedList from the device's stored group children and prunes stale entries
        /// from the stored group.
        /// </summary>
        private void LoadGroups()
        {
            if (ParsedElement.GroupID >= 0)
            {
                bool needReSort = false;
                GroupedList.Clear();

                // SubDevGroupID selects the stored group, while GroupID from the template is what
                // the members' parents must list in ListOfGroups.
                IBUnknownList childList = BSubDevice.GetGroupChilds(ParsedElement.SubDevGroupID) as IBUnknownList;

                for (int i = 0; i < childList.Count; i++)
                {
                    // Searches from the driver root, so members anywhere in the tree can be found,
                    // but only among nodes already constructed at this point.
                    TDeviceNodeData curDriver = this;

                    while (curDriver.Parent != null) curDriver = curDriver.Parent;

                    TDeviceNodeData childData = RecurseFindDeviceFromBSubDevice(curDriver, (IBSubDevice)childList[i]);

                    // A found member has a parent, since the search returns only children; it is
                    // kept only if that parent's template lists this GroupID.
                    if (childData != null && childData.Parent.ParsedElement.ListOfGroups.Contains(ParsedElement.GroupID))
                    {
                        // With sorting enabled, a stored IndexInGroup sets the member's position;
                        // int.Parse throws on a non-numeric value.
                        if (ParsedElement.GroupIsShowSort)
                        {
                            string sortParam = FMainForm.GetParamValue(childData.Params, "IndexInGroup");
                            if (sortParam != "")
                            {
                                childData.IndexInGroup = int.Parse(sortParam);
                                needReSort = true;
                            }
                        }
                        GroupedList.Add(childData);
                    }
                    else // удаляем несуществующий dev или dev не прошедший фильтр
                    {
                        // A group child that cannot be matched to a node, or that fails the
                        // filter, is removed from the stored group and the driver is queued for
                        // re-saving.
                        BSubDevice.RemoveGroupChild(ParsedElement.SubDevGroupID, (IBSubDevice)childList[i]);
                        FMainForm.AddToListIsNeedReSaveForChangedTemplate(Driver);
                    }
                }
                // Sorting happens only if at least one member had an index; otherwise the stored
                // order is kept.
                if (needReSort)
                {
                    TInGroupSorter iSorter = new TInGroupSorter();
                    GroupedList.Sort(iSorter);
                }
            }
        }

        /// <summary>
        /// Replaces the stored group content with GroupedList: existing group children are removed
        /// first, then the list is added back in order.
        /// </summary>
        public void SaveGroups()
        {
            if (ParsedElement.GroupID >= 0)
            {
                
                IBUnknownList childList = BSubDevice.GetGroupChilds(ParsedElement.SubDevGroupID) as IBUnknownList;
                for (int i = 0; i < childList.Count; i++)
                    BSubDevice.RemoveGroupChild(ParsedElement.SubDevGroupID, (IBSubDevice)childList[i]);
                for (int i = 0; i < GroupedList.Count; i++)
                {
                    BSubDevice.AddGroupChild(ParsedElement.SubDevGroupID, GroupedList[i].BSubDevice);
                    // With sorting enabled, each member's list position becomes its IndexInGroup
                    // param, which LoadGroups reads back to restore the order.
                    if (ParsedElement.GroupIsShowSort)
                        FMainForm.AddParam(GroupedList[i].Params, "IndexInGroup", i.ToString());
                }
            }
        }

        /// <summary>
        /// Depth-first search below ADeviceNodeData (not including that node) that returns the
        /// first node holding the same sub-device reference, or null.
        /// </summary>
        private TDeviceNodeData RecurseFindDeviceFromBSubDevice(TDeviceNodeData ADeviceNodeData, IBSubDevice ABSubDevice)
        {
            TDeviceNodeData result = null;
            for (int i = 0; i < ADeviceNodeData.Count; i++)
            {
                if (ADeviceNodeData[i].BSubDevice != null && ADeviceNodeData[i].BSubDevice == ABSubDevice)
                {
                    result = ADeviceNodeData[i];
                    break;
                }
                // If the direct child is not a match, its subtree is searched before moving on to
                // the next sibling.
                result = RecurseFindDeviceFromBSubDevice(ADeviceNodeData[i], ABSubDevice);
                if (result != null) break;
            }
            return result;
        }
    }
}
