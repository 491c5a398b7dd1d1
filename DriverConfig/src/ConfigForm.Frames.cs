/*
 * Builds the settings pages for the device selected in the tree from its template's params, config
 * and group sections. ShowFrames calls GetParamsFromTemplate, BuildStandardParams and
 * GetParamsData in that order to fill the property grid, sets up the import/export boxes and the
 * grouping lists, then shows only the tabs that have content. These parameter helpers change the
 * device's Params: missing template parameters get defaults, Name, DevType and Address are added
 * if absent, and parameters without a template are removed and their driver is queued for re-save.
 * The group helpers recurse through the driver's tree, and FillAllParams repeats the parameter
 * steps without a grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Windows.Forms;

using BastionCommonConst;

namespace DriverConfig
{
    public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
    {
        /// <summary>
        /// Метод показывает фреймы, в которые добавляются все формы интерфейса, в зависимости от типа элемента в дереве.
        /// При выделении какого-либо элемента, происходит обращения к процедуре, где создается тип фрейма, которые затем устанавливаются в нужных местах после выделения элемента дерева.
        /// </summary>
        private void ShowFrames()
        {
            // Если нельзя показать настройки у выделенного устройства, отключим свойства пропертиграда, иначе ошибка.
            PropertyGrid.SelectedObject = null;
            // Nothing below runs when no node is selected; the grid has already been cleared and
            // focus still returns to the tree at the end.
            if (TreeView.SelectedNode != null)
            {
                // The node's Tag is expected to hold a TDeviceNodeData; its parsed template XML
                // decides which sections, and so which tabs, appear.
                TDeviceNodeData DataOfTree = TreeView.SelectedNode.Tag as TDeviceNodeData;

                // Вкладок четыре: параметры, конфигурация, группа, дочерние устройства. Если вкладка должна быть видимой - ставим true.
                bool[] IsVisibleArray = new bool[4];
                // Each child of the template node is a section. Names are compared in lower case,
                // so "Params" and "params" both match, and sections with other names are ignored.
                for (int i = 0; i < DataOfTree.ParsedElement.XMLNode.ChildNodes.Count; i++)
                {
                    XmlNode SectionNode = DataOfTree.ParsedElement.XMLNode.ChildNodes[i];
                    switch (SectionNode.Name.ToLower())
                    {
                        // Секция параметров.
                        case "params":
                            #region Frame showing

                            // Атрибут IsVisible может быть bool или формулой. Если атрибута нет, параметр показываем.
                            TDynamicObject PropGridParam = new TDynamicObject(this); // Создаваемый объект для последующей передачи его в соответствующее поле грида.
                            // Order matters. Template parameters missing on the device are added
                            // first, then Name, DevType and Address if absent. Only after that
                            // does GetParamsData fill the grid object and drop parameters that
                            // have no template, so the grid sees the final list.
                            GetParamsFromTemplate(DataOfTree, SectionNode);
                            BuildStandardParams(DataOfTree);
                            GetParamsData(PropGridParam, DataOfTree);
                            PropertyGrid.SelectedObject = PropGridParam;
                            PropertyGrid.Site = PropGridParam.GetSite();
                            // After the object is set, the grid's selected item is used to climb
                            // to the root item. From there each category's items are searched for
                            // the property named Name; when it is found, all items are expanded
                            // and Name is selected, so editing starts on it.
                            GridItem FocusGridItem = PropertyGrid.SelectedGridItem;

                            if (FocusGridItem != null)
                            {
                                while (FocusGridItem.Parent != null)
                                {
                                    FocusGridItem = FocusGridItem.Parent;
                                }
                                foreach (GridItem g in FocusGridItem.GridItems)
                                    foreach (GridItem gi in g.GridItems)
                                        if (gi.PropertyDescriptor.Name == "Name")
                                        {
                                            PropertyGrid.ExpandAllGridItems();
                                            PropertyGrid.SelectedGridItem = gi;
                                            break;
                                        }
                            }

                            // CopyParamEnable reads the tree selection itself, so it relies on the
                            // selected node checked above.
                            CopyParamEnable(); // Кнопка "скопировать параметры с устройства", видна только если есть что копировать.
                            // The Params tab is shown when at least one parameter is visible; the
                            // loop stops at the first visible one.
                            for (int j = 0; j < DataOfTree.Params.Count; j++)
                            {
                                bool IsVisibleValue = DataOfTree.Params[j].XMLNode.Attributes?["IsVisible"] == null; // Видимость параметра от 1-ого условия
                                // A missing IsVisible attribute means visible, and a literal true
                                // or false is used as is. Any other text, such as a formula, is
                                // evaluated by ParamIsVisible against this device. For example,
                                // IsVisible="False" parses to false, so the loop moves on to the
                                // next parameter.
                                if (!IsVisibleValue) if (!bool.TryParse(DataOfTree.Params[j].XMLNode.Attributes?["IsVisible"]?.Value, out IsVisibleValue)) IsVisibleValue = ParamIsVisible(DataOfTree.Params[j].XMLNode.Attributes, DataOfTree);

                                if (IsVisibleValue)
                                {
                                    IsVisibleArray[0] = true;
                                    break;
                                }
                            }
                            #endregion
                            break;

                        // Секция конфигурации (импорт и экспорт).
                        case "config":
                            #region Frame showing

                            // The import and export controls are hidden on every call. This way a
                            // device whose config section lacks Load or Save does not keep the
                            // boxes of the previously selected device.
                            bool IsConfigPages = false;
                            ImportClearLink.Visible = false;
                            ImportGroupBox.Visible = false;
                            ExportGroupBox.Visible = false;

                            for (int j = 0; j < SectionNode.ChildNodes.Count; j++)
                            {
                                // Child names here are matched case-sensitively, unlike the
                                // section names; only Load and Save are recognised.
                                switch (SectionNode.ChildNodes[j].Name)
                                {
                                    case "Load":
                                        // The label text changes only when Description is present;
                                        // otherwise the label keeps whatever text it had before.
                                        if (SectionNode.ChildNodes[j].Attributes["Description"] != null) ImportLabel.Text = SectionNode.ChildNodes[j].Attributes["Description"].Value;
                                        // ShowClear goes through bool.Parse, so a value other than
                                        // true or false in any letter case throws FormatException.
                                        if (SectionNode.ChildNodes[j].Attributes["ShowClear"] != null) ImportClearLink.Visible = bool.Parse(SectionNode.ChildNodes[j].Attributes["ShowClear"].Value);
                                        ImportGroupBox.Visible = true;
                                        IsConfigPages = true;
                                        break;
                                    case "Save":
                                        if (SectionNode.ChildNodes[j].Attributes["Description"] != null) ExportLabel.Text = SectionNode.ChildNodes[j].Attributes["Description"].Value;
                                        ExportGroupBox.Visible = true;
                                        IsConfigPages = true;
                                        break;
                                }
                            }
                            // The Config tab appears only when at least one Load or Save child
                            // exists.
                            if (IsConfigPages) IsVisibleArray[1] = true;
                            #endregion
                            break;

                        // Секция группировки.
                        case "group":
                            #region Frame showing

                            // In a read-only group the existing-groups panel and the button panel
                            // are hidden, and the layout is reduced to one column in the else
                            // branch below.
                            GroupExistsPanel.Visible = !DataOfTree.ParsedElement.GroupReadOnly;
                            GroupButtonPanel.Visible = !DataOfTree.ParsedElement.GroupReadOnly;
                            if (!DataOfTree.ParsedElement.GroupReadOnly)
                            {
                                GroupLayoutPanel.ColumnCount = 3;
                                GroupInButton.Visible = true;
                                GroupOutButton.Visible = true;
                                // The selected list's Tag records whether the group is editable: 1
                                // when it can be edited here, 0 when it is read-only.
                                GroupSelectedListBox.Tag = 1;
                                // Видимость кнопок "вверх" и "вниз" будет определяться тем, разрешена ли сортировка в конфигурируемом узле.
                                bool VisibleOfButtons = DataOfTree.ParsedElement.GroupIsShowSort;
                                GroupUpButton.Visible = VisibleOfButtons;
                                GroupDownButton.Visible = VisibleOfButtons;
                                // There are two fixed pixel layouts. With sorting, the panel is
                                // 136 px high at top 139, and In/Out move down to 70 and 104 to
                                // make room for Up/Down. Without sorting, it is 74 px high at top
                                // 165 with In/Out at 3 and 37.
                                if (VisibleOfButtons)
                                {
                                    GroupButtonsPanel.Height = 136;
                                    GroupButtonsPanel.Top = 139;

                                    GroupInButton.Top = 70;
                                    GroupOutButton.Top = 104;
                                }
                                else
                                {
                                    GroupButtonsPanel.Height = 74;
                                    GroupButtonsPanel.Top = 165;
                                    GroupInButton.Top = 3;
                                    GroupOutButton.Top = 37;
                                }
                                // The up and down buttons also carry the sort flag in their Tag.
                                GroupUpButton.Tag = VisibleOfButtons;
                                GroupDownButton.Tag = VisibleOfButtons;
                                // Если нельзя сортировать вручную, список сортируется сам.
                                GroupSelectedListBox.Sorted = !VisibleOfButtons;
                            }
                            else
                            {
                                GroupLayoutPanel.ColumnCount = 1;
                                GroupSelectedListBox.Tag = 0;
                                GroupUpButton.Visible = false;
                                GroupDownButton.Visible = false;
                                GroupInButton.Visible = false;
                                GroupOutButton.Visible = false;
                            }
                            // FillAllGroups refills both the selected and the available lists for
                            // this device.
                            FillAllGroups(DataOfTree);
                            // The Group tab is shown whenever the template has a group section,
                            // whether it is read-only or not.
                            IsVisibleArray[2] = true;
                            #endregion
                            break;
                    }
                }

                // The child-devices tab depends on the device having at least one child node, not
                // on any template section.
                IsVisibleArray[3] = DataOfTree.Count > 0;

                // Скрываем TabControl на время перестройки вкладок, чтобы избежать мерцания.
                TabControl.Visible = false;
                // The try/finally makes the tab control visible again even if showing or hiding a
                // page throws.
                try
                {
                    #region Showing tabs

                    // Each of the four pages is passed to ShowPage or HidePage according to its
                    // flag, in a fixed order: params, config, group, children.
                    if (IsVisibleArray[0]) ShowPage(ParamsTabPage); else HidePage(ParamsTabPage);
                    if (IsVisibleArray[1]) ShowPage(ConfigTabPage); else HidePage(ConfigTabPage);
                    if (IsVisibleArray[2]) ShowPage(GroupTabPage); else HidePage(GroupTabPage);
                    if (IsVisibleArray[3]) ShowPage(ChildTabPage); else HidePage(ChildTabPage);

                    // Вкладка дочерних устройств - последняя.
                    if (TabControl.TabPages.Contains(ChildTabPage))
                        TabControl.TabPages["ChildTabPage"].TabIndex = TabControl.TabCount;

                    // Выделяем вкладки ("step by step"): сначала параметры, потом конфигурация, группа-линия, потом дочерние устройства.
                    if (IsVisibleArray[0]) TabControl.SelectedTab = ParamsTabPage;
                    else if (IsVisibleArray[1]) TabControl.SelectedTab = ConfigTabPage;
                    else if (IsVisibleArray[2]) TabControl.SelectedTab = GroupTabPage;
                    else if (IsVisibleArray[3]) TabControl.SelectedTab = ChildTabPage;
                    // Under Mono a page that was removed and inserted again is not shown when selected.
                    TabControl.SelectedTab?.Show();
                    #endregion
                }
                finally
                {
                    // The control is made visible here first; the assignment after the block then
                    // hides it again when no page is left.
                    TabControl.Visible = true;
                }
                // TabControl видим, только если есть вкладки.
                TabControl.Visible = TabControl.TabCount > 0;

                // The right-hand panels are updated only after the tab set is settled.
                ShowChildOnRightFrame(); // Апдейт панелей
            }
            // Чтобы можно было перемещаться с помощью клавиатуры по дереву сразу после выделения элемента.
            TreeView.Focus();
        }

        /// <summary>
        /// Метод, в котором происходит проверка, что включить вместе с кнопкой CopyParamsButton.
        /// Кнопка откроет новую форму, с копиями параметров другого устройства (типа) с фиксированными названиями параметров.
        /// Кнопка включается, если там есть параметры, которые можно скопировать, и у устройства есть родитель.
        /// </summary>
        private void CopyParamEnable()
        {
            // This reads the tree selection directly, so it must be called only while a node is
            // selected, as ShowFrames does.
            TDeviceNodeData DataOfTree = TreeView.SelectedNode.Tag as TDeviceNodeData;
            bool IsEnable = false;
            // The button stays disabled whenever FFocusLockedProperty is set, and also for a
            // device without a parent.
            if (FFocusLockedProperty == null)
                if (DataOfTree.Parent != null)
                {
                    // The search starts from the device's driver, so only devices under the same
                    // driver are considered.
                    IsEnable = FindAnotherDevTypeFromDevTree(DataOfTree.GetDriver(), DataOfTree); // Рекурсивный поиск. Проверим, если сущ-ет уже настроенное устройство такого же типа.
                    if (IsEnable)
                    {
                        IsEnable = false;
                        // There is a second condition: at least one parameter's template must
                        // carry IsCopyParam equal to true in any letter case. Parameters with no
                        // XMLNode or no attributes are skipped.
                        for (int i = 0; i < DataOfTree.Params.Count; i++)
                            if (DataOfTree.Params[i].XMLNode != null && DataOfTree.Params[i].XMLNode.Attributes != null && DataOfTree.Params[i].XMLNode.Attributes["IsCopyParam"] != null)
                                if (DataOfTree.Params[i].XMLNode.Attributes["IsCopyParam"].Value.ToLower() == "true") // Сравнение должно быть равно true, и тогда Enable = true
                                {
                                    IsEnable = true;
                                    break;
                                }
                    }
                }

            // Every path ends here, so the button state is always rewritten for the current
            // selection.
            CopyParamsButton.Enabled = IsEnable;
        }

        /// <summary>
        /// Метод, который ищет устройство из дерева - другого устройства по конкретному DevType (проверка по DevType устройства, кроме устройства, для которого была вызвана проверка ACurrentDevice).
        /// </summary>
        private bool FindAnotherDevTypeFromDevTree(TDeviceNodeData ADevice, TDeviceNodeData ACurrentDevice)
        {
            // This is a depth-first walk over ADevice's enumerated children. ADevice itself is
            // never compared, only its descendants.
            foreach (TDeviceNodeData lDevItem in ADevice)
            {
                // The current device is excluded by reference, so a match means a different node
                // with the same DevType. The method returns on the first match, and the rest of
                // the tree is not visited.
                if (lDevItem != ACurrentDevice && lDevItem.DevType == ACurrentDevice.DevType) return true;
                if (FindAnotherDevTypeFromDevTree(lDevItem, ACurrentDevice)) return true;
            }
            return false;
        }

        /// <summary>
        /// Метод, который заполняет все выделенные группы слева.
        /// ADeviceNodeData - устройство, у которого была запрошена группа.
        /// </summary>
        private void FillAllGroups(TDeviceNodeData ADeviceNodeData)
        {
            // Заполняем "выбранные" устройства группы.
            GroupSelectedListBox.BeginUpdate();
            // BeginUpdate/EndUpdate sit in try/finally, so the list repaints once and is unlocked
            // even if adding an item fails.
            try
            {
                GroupSelectedListBox.Items.Clear();
                // The selected list follows GroupedList order; when the list box is Sorted, the
                // control reorders the items alphabetically.
                for (int i = 0; i < ADeviceNodeData.GroupedList.Count; i++)
                    GroupSelectedListBox.Items.Add(ADeviceNodeData.GroupedList[i]);
            }
            finally
            {
                GroupSelectedListBox.EndUpdate();
            }

            // Теперь заполняем "доступные" устройства. Если группа отрицательная, группы нет вовсе.
            if (ADeviceNodeData.ParsedElement.GroupID >= 0)
            {
                // Заполняем комбо бокс с фильтром фильтрами конкретных устройств, которые можно выделить в группу.
                List<TDeviceNodeData> FilterListOfGroupID = new List<TDeviceNodeData>();
                // This collects, from the whole driver tree, the devices whose GroupFilterID
                // equals this element's GroupID. They become filter entries after the "<все
                // устройства>" entry.
                GetAllDevicesWithFilterGroupID(ADeviceNodeData.Driver, ADeviceNodeData.ParsedElement.GroupID, ref FilterListOfGroupID);
                GroupFilterComboBox.BeginUpdate();
                try
                {
                    GroupFilterComboBox.Items.Clear();
                    GroupFilterComboBox.Items.Add("<все устройства>");
                    for (int i = 0; i < FilterListOfGroupID.Count; i++)
                        GroupFilterComboBox.Items.Add(FilterListOfGroupID[i]);
                    // Index 0 is the all-devices entry, so the filter starts without restriction.
                    GroupFilterComboBox.SelectedIndex = 0;
                }
                finally
                {
                    GroupFilterComboBox.EndUpdate();
                }
                // Устройства, уже выделенные в другой группе, не попадают в доступные, если группа монопольная (IsMonopolyInGroup).
                FillAvailableDevicesFromGroup(ADeviceNodeData);
            }
        }

        /// <summary>
        /// Builds the available list for ADeviceNodeData's group. Candidates come from the whole
        /// driver, or only from under AParentDeviceFromFilter when a filter device is given.
        /// Devices already in this group are then removed, and for monopoly groups so is any device
        /// already in another group with the same ID.
        /// </summary>
        private void FillAvailableDevicesFromGroup(TDeviceNodeData ADeviceNodeData, TDeviceNodeData AParentDeviceFromFilter = null)
        {
            List<TDeviceNodeData> AvailableList = new List<TDeviceNodeData>();
            if (AParentDeviceFromFilter == null)
                GetRecurseAvailableToGroup(ADeviceNodeData.Driver, ADeviceNodeData.ParsedElement.GroupID, ref AvailableList);
            else GetRecurseAvailableToGroup(AParentDeviceFromFilter, ADeviceNodeData.ParsedElement.GroupID, ref AvailableList);
            // The loops run backwards so that RemoveAt does not shift the indices still to be
            // checked.
            for (int i = AvailableList.Count - 1; i >= 0; i--)
                if (ADeviceNodeData.GroupedList.Contains(AvailableList[i]))
                    AvailableList.RemoveAt(i);
            // For example, with IsMonopolyInGroup set, a device already listed in another group
            // with ID 3 disappears from the available list of this group 3. Without the flag, the
            // device stays available to both groups.
            if (ADeviceNodeData.ParsedElement.IsMonopolyInGroup)
            {
                for (int i = AvailableList.Count - 1; i >= 0; i--)
                    if (IsExistInAnyGroups(AvailableList[i], ADeviceNodeData.ParsedElement.GroupID))
                        AvailableList.RemoveAt(i);
            }
            GroupAvailableListBox.BeginUpdate();
            try
            {
                GroupAvailableListBox.Items.Clear();
                for (int i = 0; i < AvailableList.Count; i++)
                    GroupAvailableListBox.Items.Add(AvailableList[i]);
            }
            finally
            {
                GroupAvailableListBox.EndUpdate();
            }
        }

        /// <summary>
        /// Рекурсивно собирает устройства, у которых фильтр группы совпадает с AFilterGroupID.
        /// </summary>
        private void GetAllDevicesWithFilterGroupID(TDeviceNodeData ANode, int AFilterGroupID, ref List<TDeviceNodeData> AFilterGroupList)
        {
            // The recursion visits every descendant of ANode, each parent before its children, so
            // the result is in tree pre-order. ANode itself is never checked.
            for (int i = 0; i < ANode.Count; i++)
            {
                if (ANode[i].ParsedElement.GroupFilterID == AFilterGroupID)
                    AFilterGroupList.Add(ANode[i]);

                // Рекурсивный вызов.
                GetAllDevicesWithFilterGroupID(ANode[i], AFilterGroupID, ref AFilterGroupList);
            }
        }

        /// <summary>
        /// Проверка, состоит ли устройство в любой группе.
        /// </summary>
        private bool IsExistInAnyGroups(TDeviceNodeData ADeviceNodeData, int AGroupID)
        {
            // Ищем все группы с таким ID и проверяем, есть ли устройство хотя бы в одной из них.
            List<TDeviceNodeData> GroupList = new List<TDeviceNodeData>();
            // The search starts at the device's own driver, so only groups under that driver are
            // considered.
            GetAllGroupsByID(ADeviceNodeData.Driver, AGroupID, ref GroupList);
            // Returns true on the first group whose GroupedList holds the device; an empty group
            // list gives false.
            for (int i = 0; i < GroupList.Count; i++)
                if (GroupList[i].GroupedList.Contains(ADeviceNodeData))
                    return true;
            return false;
        }

        /// <summary>
        /// Ищет группы с заданным ID в любом месте драйвера, на любом уровне вложенности.
        /// </summary>
        private void GetAllGroupsByID(TDeviceNodeData ANode, int AGroupID, ref List<TDeviceNodeData> AGroupList)
        {
            for (int i = 0; i < ANode.Count; i++)
            {
                // Every node whose element has a GroupID equal to AGroupID counts as a group,
                // nested ones included. ANode itself is not checked.
                if (ANode[i].ParsedElement.GroupID == AGroupID)
                    AGroupList.Add(ANode[i]);
                GetAllGroupsByID(ANode[i], AGroupID, ref AGroupList);
            }
        }

        /// <summary>
        /// Заполняем список доступных устройств.
        /// </summary>
        private void GetRecurseAvailableToGroup(TDeviceNodeData ANode, int AGroupID, ref List<TDeviceNodeData> AAvailableList)
        {
            // For each child of ANode whose ListOfGroups contains AGroupID, that child's direct
            // children are added, but not the child itself; the recursion then continues into it.
            // Example: node N with ListOfGroups {3} and children X and Y adds X and Y for AGroupID
            // 3. N itself is added only if its own parent also lists 3.
            for (int i = 0; i < ANode.Count; i++)
            {
                // Вложенные устройства узла доступны для группы, если группа у узла открыта.
                if (ANode[i].ParsedElement.ListOfGroups.Contains(AGroupID))
                {
                    for (int j = 0; j < ANode[i].Count; j++)
                        AAvailableList.Add(ANode[i][j]);
                }
                GetRecurseAvailableToGroup(ANode[i], AGroupID, ref AAvailableList);
            }
        }

        /// <summary>
        /// Метод, генерирующий текст подсказки, в зависимости от типа параметра из шаблона.
        /// Если шаблона нет (AXMLNode = null), подсказка строится по AParamID.
        /// Если IsReadOnlyWithoutTemplate = true, добавляется сообщение "Только для чтения".
        /// </summary>
        private string GetHintText(XmlNode AXMLNode, string AParamID = "", bool IsReadOnlyWithoutTemplate = false)
        {
            // The result stays empty for an unknown Type or an unknown standard ID, though the
            // suffixes below are still appended for template nodes.
            string Hint = "";

            if (AXMLNode != null)
            {
                // Узнаем, если реадонли, то выдаем его в подсказке.
                bool ReadOnly = false;
                // ReadOnly and IsRequired go through bool.Parse after lower-casing. Values like
                // "True" therefore work, but any text other than true or false throws
                // FormatException.
                if (AXMLNode.Attributes != null && AXMLNode.Attributes["ReadOnly"] != null)
                    ReadOnly = bool.Parse(AXMLNode.Attributes["ReadOnly"].Value.ToLower());

                // Проверим, если это параметр обязательный, и соответствующая подсказка также выдана.
                bool ParamIsRequired = false;
                if (AXMLNode.Attributes != null && AXMLNode.Attributes["IsRequired"] != null)
                    ParamIsRequired = bool.Parse(AXMLNode.Attributes["IsRequired"].Value.ToLower());

                // Узнаем, какой тип. По умолчанию - строка.
                string LocalType = "string";
                if (AXMLNode.Attributes != null && AXMLNode.Attributes["Type"] != null)
                    LocalType = AXMLNode.Attributes["Type"].Value.ToLower();

                // Узнаем, что указано в качестве минимума.
                string LocalMin = "0";
                // Min defaults to 0, or to 1 for a required parameter, and an explicit Min
                // attribute overrides both; Max defaults to 99. Example: Type="int" with
                // IsRequired="true" and no Min or Max gives "Целое число, от 1 до 99." followed by
                // the required-parameter line.
                if (ParamIsRequired) // Если параметр обязательный, то минимум - 1.
                    LocalMin = "1";
                if (AXMLNode.Attributes != null && AXMLNode.Attributes["Min"] != null)
                    LocalMin = AXMLNode.Attributes["Min"].Value;
                // Узнаем, что указано в качестве максимума.
                string LocalMax = "99";
                if (AXMLNode.Attributes != null && AXMLNode.Attributes["Max"] != null)
                    LocalMax = AXMLNode.Attributes["Max"].Value;

                // Type is matched in lower case; any type not listed leaves Hint empty.
                switch (LocalType)
                {
                    case "string":
                        Hint = $"Строка, от {LocalMin} до {LocalMax} символов.";
                        break;
                    case "int":
                        Hint = $"Целое число, от {LocalMin} до {LocalMax}.";
                        break;
                    case "float":
                        // For float, the bounds are shown with commas instead of dots, and the
                        // decimal separator of the current culture is named: comma, dot, or the
                        // separator itself in quotes. Example: Min="0.5" and Max="10" show "от 0,5
                        // до 10".
                        Hint = $"Дробное число, от {LocalMin.Replace(".", ",")} до {LocalMax.Replace(".", ",")}. " +
                            $"Делитель дробной части - " + (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? "запятая" :
                            (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." ? "точка" :
                            "'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'")) + ".";
                        break;
                    case "bool":
                        Hint = "Двоичное значение.";
                        break;
                    case "list":
                        Hint = "Список значений.";
                        break;
                    case "devicelist":
                        Hint = "Список узлов.";
                        break;
                    case "pass":
                        Hint = $"Пароль, от {LocalMin} до {LocalMax} символов.";
                        break;
                    case "filepath":
                        Hint = "Путь к файлу.";
                        break;
                    case "dirpath":
                        Hint = "Путь к папке.";
                        break;
                    case "calc":
                        // For calc, the Default attribute holds the formula and is shown in lower
                        // case.
                        string Default = "";
                        if (AXMLNode.Attributes != null && AXMLNode.Attributes["Default"] != null)
                            Default = " Формула: " + AXMLNode.Attributes["Default"].Value.ToLower();
                        Hint = "Высчитываемое поле. " + Default;
                        break;
                }
                // IsUnique is compared case-insensitively with true, and the uniqueness note comes
                // before the read-only and required lines.
                if (AXMLNode.Attributes["IsUnique"] != null && AXMLNode.Attributes["IsUnique"].Value.ToLower() == "true")
                    Hint += " Поле должно быть уникальным в пределах этого уровня.";
                if (ReadOnly) Hint += "\nТолько для чтения";

                // Если тип bool или list, добавлять доп. подсказку бессмысленно.
                if (ParamIsRequired && LocalType != "bool" && LocalType != "list") Hint += "\nОбязательный параметр";
            }
            // Шаблона нет - стандартные параметры устройства.
            else
            {
                // Without a template, only Name, DevType, Address and ID have hints; any other ID
                // returns an empty string. IsReadOnlyWithoutTemplate affects only DevType and
                // Address, while the Name and ID texts are fixed.
                switch (AParamID)
                {
                    case "Name":
                        Hint = "Строка, от 1 до 255 символов.\nОбязательный параметр";
                        break;
                    case "DevType":
                        Hint = "Описание типа устройства.";
                        if (IsReadOnlyWithoutTemplate) Hint += "\nТолько для чтения";
                        break;
                    case "Address":
                        Hint = "Адрес устройства. Должен быть уникальным в пределах этого уровня.";
                        if (IsReadOnlyWithoutTemplate) Hint += "\nТолько для чтения";
                        break;
                    case "ID":
                        Hint = "Уникальный идентификатор устройства.\nТолько для чтения.";
                        break;
                }
            }

            return Hint;
        }

        /// <summary>
        /// Walks the device's Params and, when ADynamicObject is not null, adds one grid property
        /// per visible parameter. When it is null, only the side effects happen: template nodes are
        /// attached, nodes are created for standard parameters, and parameters without a template
        /// are removed. Categories are a paramgroup's name with a tab prefix, the common category
        /// for ID, and "Прочие параметры" for other ungrouped parameters.
        /// </summary>
        private void GetParamsData(TDynamicObject ADynamicObject, TDeviceNodeData ADeviceNodeData)
        {
            // Параметры без шаблона, которые удаляются в конце.
            List<TParam> LocalParamList = new List<TParam>();
            for (int i = 0; i < ADeviceNodeData.Params.Count; i++)
            {
                TParam LocalParam = ADeviceNodeData.Params[i];
                // Ищем шаблон параметра и имя его группы.
                XmlNode LocalXMLNode = GetTemplateFromDBParam(LocalParam, ADeviceNodeData.ParsedElement.XMLNode, out string NewGroupName);
                // The template match is stored on the parameter, so later checks such as
                // visibility in ShowFrames and IsCopyParam in CopyParamEnable read the template
                // attributes.
                if (LocalXMLNode != null)
                {
                    LocalParam.XMLNode = LocalXMLNode;
                    bool IsVisibleValue = LocalXMLNode.Attributes?["IsVisible"] == null; // Видимость параметра от 1-ого условия
                    // The same visibility rule applies as in ShowFrames: a missing attribute means
                    // shown, a literal true or false is used as is, and other text is evaluated by
                    // ParamIsVisible.
                    if (!IsVisibleValue) if (!bool.TryParse(LocalXMLNode.Attributes?["IsVisible"]?.Value, out IsVisibleValue)) IsVisibleValue = ParamIsVisible(LocalXMLNode.Attributes, ADeviceNodeData);
                    if (IsVisibleValue)
                    {
                        // The extra tab gives grouped categories one more leading tab than
                        // GetTemplateFromDBParam produced for the group name.
                        if (ADynamicObject != null)
                            if (NewGroupName != "")
                                ShowParamInFrame(ADynamicObject, LocalParam, LocalXMLNode, "\t" + NewGroupName, ADeviceNodeData);
                            else
                                if (LocalParam.ID == "ID") ShowParamInFrame(ADynamicObject, LocalParam, LocalXMLNode, TConst.CommonParamText, ADeviceNodeData);
                            else ShowParamInFrame(ADynamicObject, LocalParam, LocalXMLNode, "Прочие параметры", ADeviceNodeData);
                    }
                }
                // Стандартные параметры устройства без шаблона.
                else if (LocalParam.ID == "Name" || LocalParam.ID == "DevType" || LocalParam.ID == "Address" || LocalParam.ID == "ID")
                {
                    // Создаем новую XML Node, и привязываем ее к LocalParam
                    XmlDocument xmlDocument = new XmlDocument();
                    // The standard parameter gets a minimal Param node holding its ID and visible
                    // name, so code that reads XMLNode finds one. The ID parameter gets such a
                    // node too, but the switch below adds no grid property for it.
                    xmlDocument.LoadXml($"<Param ID=\"{LocalParam.ID}\" Name=\"{LocalParam.VisibleName}\"></Param>");
                    LocalParam.XMLNode = xmlDocument.ChildNodes[0];

                    if (ADynamicObject != null)
                        // В зависимости от имени параметра, выставляем для него отдельную подсказку. Также определяем, может ли быть параметр редактируемым, для этого есть проверки.
                        switch (LocalParam.ID)
                        {
                            // Name is always editable, and its default value comes from
                            // GetDefaultName.
                            case "Name":
                                ADynamicObject.AddNameProperty(LocalParam.ID, LocalParam.VisibleName, ADeviceNodeData.Name, TConst.CommonParamText,
                                                               false, ADeviceNodeData.GetDefaultName(), GetHintText(null, LocalParam.ID));
                                break;
                            case "DevType":
                                if (ADeviceNodeData.Parent != null) // Параметр "только для чтения", если выделено драйверное устройство.
                                {
                                    // Приводим к виду: ADeviceNodeData.Parent.AddingList.Count >= 2 && !ADeviceNodeData.ParsedElement.NodeParamID.Equals("")
                                    bool IsRedDevTypeCondition;
                                    // DevType is read-only when the parent allows fewer than two
                                    // child types, or when the element's NodeParamID is non-empty.
                                    // Otherwise the user may switch among the allowed types.
                                    if (ADeviceNodeData.Parent.AddingList.Count < 2) IsRedDevTypeCondition = true; else IsRedDevTypeCondition = ADeviceNodeData.ParsedElement.NodeParamID != "";

                                    if (IsRedDevTypeCondition)
                                        ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText,
                                                                   true, "", true, GetHintText(null, LocalParam.ID, true));
                                    else
                                    {
                                        List<string> DevTypeList = new List<string>();
                                        int SelectedIndex = 0;
                                        // A type is offered when the parent still holds fewer
                                        // children of that type than its MaxAddr, or when it is
                                        // the device's own type. Example: the current device is
                                        // type A, the parent holds A (this one) and B, and
                                        // AddingList has A with MaxAddr 1, B with 1 and C with 3.
                                        // A is kept as the own type, B is full, and C has 0 of 3,
                                        // giving [A, C] with index 0 selected.
                                        for (int j = 0; j < ADeviceNodeData.Parent.AddingList.Count; j++)
                                        {
                                            int LocalCount = 0;
                                            for (int k = 0; k < ADeviceNodeData.Parent.Count; k++)
                                                if (ADeviceNodeData.Parent[k].DevType == ADeviceNodeData.Parent.AddingList[j].DevType) LocalCount++;
                                            if (LocalCount < ADeviceNodeData.Parent.AddingList[j].MaxAddr || ADeviceNodeData.Parent.AddingList[j].DevType == ADeviceNodeData.DevType)
                                            {
                                                DevTypeList.Add(TConst.GetDevTypeByID(ADeviceNodeData.Parent.AddingList[j].DevType));
                                                if (ADeviceNodeData.Parent.AddingList[j].DevType == ADeviceNodeData.DevType) SelectedIndex = DevTypeList.Count - 1;
                                            }
                                        }
                                        // When only one type is offered there is nothing to
                                        // choose, so the value is shown read-only instead of as a
                                        // list.
                                        if (DevTypeList.Count > 1)
                                            ADynamicObject.AddListProperty(LocalParam.ID, LocalParam.VisibleName, DevTypeList, TConst.CommonParamText,
                                                                           false, DevTypeList[SelectedIndex], GetHintText(null, LocalParam.ID), SelectedIndex);
                                        else ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText,
                                                                        true, "", true, GetHintText(null, LocalParam.ID, true));
                                    }
                                }
                                else ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText,
                                                                true, "", true, GetHintText(null, LocalParam.ID));
                                break;
                            case "Address":
                                string ChangeAddress;
                                // AddressChange on the element decides how the address is edited.
                                // A missing attribute, or a node without attributes, counts as
                                // false, and the value is compared in lower case.
                                if (ADeviceNodeData.ParsedElement.XMLNode.Attributes != null)
                                    ChangeAddress = ADeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"] != null ? ADeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"].Value.ToLower() : "false";
                                else ChangeAddress = "false";

                                // true и list - выбор из свободных адресов от 1 до MaxAddr, int - ввод целого числа.
                                switch (ChangeAddress)
                                {
                                    case "true":
                                    case "list":
                                        // MaxAddr defaults to 99 and is read with int.Parse, so a
                                        // non-numeric value throws FormatException.
                                        int MaxAddr = 99;
                                        if (ADeviceNodeData.ParsedElement.XMLNode.Attributes != null && ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"] != null) MaxAddr = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
                                        List<string> AddrList = new List<string>();
                                        // Определяем свободные адреса для устройства.
                                        int SelectedId = 0;
                                        // Candidate addresses run from 1 to MaxAddr. An address is
                                        // dropped when a sibling already holds it, except that a
                                        // sibling whose address equals this device's own never
                                        // blocks. Example: MaxAddr 4 with siblings at 1 (this
                                        // device), 2 and 3 gives ["1", "4"], with index 0
                                        // selected. This branch reads Parent directly, so it
                                        // assumes the device has a parent.
                                        for (int j = 1; j <= MaxAddr; j++)
                                        {
                                            bool EmptyAddr = false;
                                            for (int k = 0; k < ADeviceNodeData.Parent.Count; k++)
                                                if (ADeviceNodeData.Parent[k].Addr == j && ADeviceNodeData.Parent[k].Addr != ADeviceNodeData.Addr) { EmptyAddr = true; break; }
                                            if (!EmptyAddr) AddrList.Add(j.ToString());
                                        }
                                        // Ищем позицию для выделения в лист-боксе.
                                        for (int j = 0; j < AddrList.Count; j++)
                                            if (AddrList[j] == ADeviceNodeData.Addr.ToString()) { SelectedId = j; break; }

                                        // If at most one address remains, the current address is
                                        // shown read-only instead of as a list.
                                        if (AddrList.Count > 1)
                                            ADynamicObject.AddListProperty(LocalParam.ID, LocalParam.VisibleName, AddrList, TConst.CommonParamText,
                                                                           false, AddrList[SelectedId], GetHintText(null, LocalParam.ID), SelectedId);
                                        else ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, ADeviceNodeData.Addr, TConst.CommonParamText,
                                                                        true, "", true, GetHintText(null, LocalParam.ID));
                                        break;
                                    // Адрес - целое число в диапазоне MinAddr..MaxAddr.
                                    case "int":
                                        string Hint = GetHintText(null, LocalParam.ID);
                                        // MinAddr defaults to 1 and MaxAddr to 99, and both go
                                        // through int.Parse. The range is only appended to the
                                        // hint text here; this method does not check the entered
                                        // value against it.
                                        int MinAddrLoc = 1;
                                        int MaxAddrLoc = 99;
                                        if (ADeviceNodeData.ParsedElement.XMLNode.Attributes != null)
                                        {
                                            if (ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"] != null) MaxAddrLoc = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
                                            if (ADeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"] != null) MinAddrLoc = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"].Value);
                                        }
                                        Hint += Environment.NewLine + $"Целое число, от {MinAddrLoc} до {MaxAddrLoc}.";
                                        // The parameter value is set to the current address text
                                        // so that it matches the editable grid value.
                                        LocalParam.Value = ADeviceNodeData.Addr.ToString();
                                        ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, ADeviceNodeData.Addr.ToString(), TConst.CommonParamText,
                                                                   false, ADeviceNodeData.Addr.ToString(), true, Hint);
                                        break;
                                    // Any other AddressChange value, including false, shows the
                                    // address read-only.
                                    default:
                                        ADynamicObject.AddProperty(LocalParam.ID, LocalParam.VisibleName, ADeviceNodeData.Addr, TConst.CommonParamText,
                                                                   true, "", true, GetHintText(null, LocalParam.ID, true));
                                        break;
                                }
                                break;
                        }
                }

                // Параметр IndexInGroup пропускается.
                else if (LocalParam.ID == "IndexInGroup")
                    continue;
                // Параметры, для которых не найден шаблон.
                else
                {
                    // A parameter without a template is queued for removal rather than removed
                    // here, because removing inside this forward loop would skip the next element.
                    LocalParamList.Add(LocalParam);
                    // The device is marked as changed, its driver is recorded for re-save, and a
                    // debug error with the parameter's visible name is logged.
                    ADeviceNodeData.IsChanged = true;
                    AddToListIsNeedReSaveForChangedTemplate(ADeviceNodeData.Driver); // Следим, для того чтобы в последней вкладке появилась кнопка "применить шаблоны драйверов".
                    TLogCommonFunc.ErrorMes("Отладка: не найден шаблон для параметра " + LocalParam.VisibleName);
                }
            }

            // Удаляем параметры, для которых не найден шаблон.
            for (int i = LocalParamList.Count - 1; i >= 0; i--)
            {
                // Each queued parameter is removed from Params; setting the slot to null only
                // clears the local list entry.
                ADeviceNodeData.Params.Remove(LocalParamList[i]);
                LocalParamList[i] = null;
            }
        }

        /// <summary>
        /// Метод, который добавляет стандартные параметры Имя, Тип и Адрес, если их нет у устройства.
        /// </summary>
        private void BuildStandardParams(TDeviceNodeData ADeviceNodeData)
        {
            // One pass records which of Name, DevType and Address already exist. Each missing one
            // is appended with the device's current name, type text or address, so a second call
            // adds nothing. Example: a device with only Name gets DevType and then Address
            // appended.
            bool LocalBoolIsName = false, LocalBoolIsDevType = false, LocalBoolIsAddress = false;
            for (int i = 0; i < ADeviceNodeData.Params.Count; i++)
            {
                if (ADeviceNodeData.Params[i].ID == "Name") LocalBoolIsName = true;
                if (ADeviceNodeData.Params[i].ID == "DevType") LocalBoolIsDevType = true;
                if (ADeviceNodeData.Params[i].ID == "Address") LocalBoolIsAddress = true;
            }
            if (!LocalBoolIsName)
                ADeviceNodeData.Params.Add(new TParam("Name", ADeviceNodeData.Name, "Название"));
            if (!LocalBoolIsDevType)
                ADeviceNodeData.Params.Add(new TParam("DevType", TConst.GetDevTypeByID(ADeviceNodeData.DevType), "Тип устройства"));
            if (!LocalBoolIsAddress)
                ADeviceNodeData.Params.Add(new TParam("Address", ADeviceNodeData.Addr.ToString(), "Адрес"));
        }



        /// <summary>
        /// Returns the template node whose ID attribute equals AParam.ID, or null. AGroupName
        /// receives the name of the containing paramgroup, or "" for a top-level param or an
        /// unnamed group. Only the first params section of AXMLNode is searched, and the first
        /// match in document order wins.
        /// </summary>
        private XmlNode GetTemplateFromDBParam(TParam AParam, XmlNode AXMLNode, out string AGroupName)
        {
            XmlNode LocalReturnNode = null;
            AGroupName = "";
            // Ищем ноду params
            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
            {
                if (AXMLNode.ChildNodes[i].Name.ToLower() == "params")
                {
                    // Ищем ноду param внутри params. ID параметра совпал - дальше цикл выполнять не будем.
                    for (int j = 0; j < AXMLNode.ChildNodes[i].ChildNodes.Count; j++)
                    {
                        XmlNode ParamsChild = AXMLNode.ChildNodes[i].ChildNodes[j];
                        // Child names are lower-cased before matching; children other than param
                        // and paramgroup are ignored.
                        switch (ParamsChild.Name.ToLower()) // Одиночный параметр или группа параметров.
                        {
                            // Одиночный параметр: если ID совпадает с ID запрашиваемого параметра, возвращаем его как найденный.
                            case "param": 
                                if (ParamsChild.Attributes != null && ParamsChild.Attributes["ID"] != null && ParamsChild.Attributes["ID"].Value == AParam.ID)
                                    LocalReturnNode = ParamsChild;
                                break;
                            // Группа параметров.
                            case "paramgroup":
                                // Ищем ноду param внутри paramgroup.
                                for (int k = 0; k < ParamsChild.ChildNodes.Count; k++)
                                    if (ParamsChild.ChildNodes[k].Attributes != null &&
                                        ParamsChild.ChildNodes[k].Attributes["ID"] != null && ParamsChild.ChildNodes[k].Attributes["ID"].Value == AParam.ID)
                                    {
                                        LocalReturnNode = ParamsChild.ChildNodes[k];
                                        if (ParamsChild.Attributes["Name"] != null)
                                        {
                                            AGroupName = ParamsChild.Attributes["Name"].Value;
                                            // Каждое "\t" в названии группы заменяется символом табуляции в начале названия.
                                            // Чем больше табуляций, тем выше группа в пропертиграде.
                                            while (AGroupName.Contains("\\t"))
                                            {
                                                // Each two-character sequence of backslash and t in
                                                // the group name is removed, and a real tab is put
                                                // at the front instead. Example: the text A\tB, with
                                                // a literal backslash and t, becomes a tab followed
                                                // by AB; two such sequences give two leading tabs.
                                                int TabValue = AGroupName.IndexOf("\\t", StringComparison.Ordinal);
                                                AGroupName = "\t" + AGroupName.Substring(0, TabValue) + AGroupName.Substring(TabValue + 2);
                                            }
                                        }
                                        break;
                                    }
                                break;
                        }

                        // Если найдена нода param, то заканчиваем действие выполнения.
                        if (LocalReturnNode != null)
                            break;
                    }
                    // The search stops after the first params section whether or not a match was
                    // found.
                    break;
                }
            }
            return LocalReturnNode;
        }



        /// <summary>
        /// This is a linear search by exact, case-sensitive ID; an empty list gives false.
        /// </summary>
        private bool IsExistParamOnDevice(List<TParam> AParamList, string AParamID)
        {
            for (int i = 0; i < AParamList.Count; i++)
            {
                if (AParamList[i].ID == AParamID) return true;
            }
            return false;
        }



        /// <summary>
        /// Adds a TParam for each template param, direct or inside a paramgroup, whose ID is not
        /// yet on the device, with a default value taken from the template. Nodes without an ID
        /// attribute are skipped, and existing parameters are never overwritten.
        /// </summary>
        private void GetParamsFromTemplate(TDeviceNodeData ADeviceNodeData, XmlNode AXMLFrameData)
        {
            List<XmlNode> LocalListParam = new List<XmlNode>();
            // All nodes are collected before any parameter is added, so IsExistParamOnDevice
            // checks only the parameters the device had on entry. Two template nodes with the same
            // ID would therefore both be added.
            foreach (XmlNode lFrameItem in AXMLFrameData.ChildNodes)
            {
                switch (lFrameItem.Name.ToLower())
                {
                    case "param":
                        if (lFrameItem.Attributes != null && lFrameItem.Attributes["ID"] != null)
                            if (!IsExistParamOnDevice(ADeviceNodeData.Params, lFrameItem.Attributes["ID"].Value)) LocalListParam.Add(lFrameItem);
                        break;
                    case "paramgroup":
                        for (int i = 0; i < lFrameItem.ChildNodes.Count; i++)
                            if (lFrameItem.ChildNodes[i].Attributes != null && lFrameItem.ChildNodes[i].Attributes["ID"] != null)
                                if (!IsExistParamOnDevice(ADeviceNodeData.Params, lFrameItem.ChildNodes[i].Attributes["ID"].Value)) LocalListParam.Add(lFrameItem.ChildNodes[i]);
                        break;
                }
            }

            for (int i = 0; i < LocalListParam.Count; i++)
            {
                string ParamVisibleName = "";
                if (LocalListParam[i].Attributes != null && LocalListParam[i].Attributes["Name"] != null)
                    ParamVisibleName = LocalListParam[i].Attributes["Name"].Value;

                string ParamID = "";
                if (LocalListParam[i].Attributes != null && LocalListParam[i].Attributes["ID"] != null)
                    ParamID = LocalListParam[i].Attributes["ID"].Value;

                string ParamValue = ""; // Присвоение дефолтных значений, в случае если параметр по дефолту используется в устройстве, и в конфигурации параметра не имеется.
                // For list parameters, the value is the Value attribute of the first child marked
                // IsDefault true, or of the first child if none is marked. IsDefault goes through
                // bool.Parse, so false is skipped and non-boolean text throws FormatException.
                if (LocalListParam[i].Attributes != null && LocalListParam[i].Attributes["Type"] != null && LocalListParam[i].Attributes["Type"].Value.ToLower() == "list")
                {
                    // Грузится дефолтный параметр для листа, если в листе есть хоть одна нода.
                    if (LocalListParam[i].ChildNodes.Count > 0)
                    {
                        int LocalSelectedNode = 0;
                        for (int j = 0; j < LocalListParam[i].ChildNodes.Count; j++)
                            if (LocalListParam[i].ChildNodes[j].Attributes != null && LocalListParam[i].ChildNodes[j].Attributes["IsDefault"] != null)
                                if (bool.Parse(LocalListParam[i].ChildNodes[j].Attributes["IsDefault"].Value))
                                {
                                    LocalSelectedNode = j;
                                    break;
                                }
                        // The chosen child must carry a Value attribute, because it is read
                        // without a check.
                        ParamValue = LocalListParam[i].ChildNodes[LocalSelectedNode].Attributes["Value"].Value;
                    }
                    else ParamVisibleName = ""; // Лист не содержит нод - убираем у параметра визуальное название.
                }
                else
                    if (LocalListParam[i].Attributes["Default"] != null) // Читаем дефолтный параметр для данного устройства, запихиваемый обычно, если шаблон был обновлен после добавления в базу устройств.
                {
                    // For float defaults, dots become commas, so Default="0.5" gives "0,5". Other
                    // types take Default unchanged, and with no Default the value stays empty.
                    if (LocalListParam[i].Attributes["Type"] != null && LocalListParam[i].Attributes["Type"].Value.ToLower() == "float") ParamValue = LocalListParam[i].Attributes["Default"].Value.Replace(".", ",");
                    else ParamValue = LocalListParam[i].Attributes["Default"].Value;
                }

                // The new parameter keeps its template node, and GetParamsData later finds the
                // same node again by ID.
                if (ParamID != "") ADeviceNodeData.Params.Add(new TParam(ParamID, ParamValue, ParamVisibleName) { XMLNode = LocalListParam[i] });
            }
        }

        /// <summary>
        /// Заполняет параметры устройства из шаблона без вывода в грид.
        /// </summary>
        public void FillAllParams(TDeviceNodeData ADeviceNodeData)
        {
            // Runs the same three steps as ShowFrames, but only on the first params section and
            // with no grid object, so the device's Params are completed and cleaned without
            // touching the UI. If the template has no params section, only the standard parameters
            // are added before the check.
            for (int i = 0; i < ADeviceNodeData.ParsedElement.XMLNode.ChildNodes.Count; i++)
                if (ADeviceNodeData.ParsedElement.XMLNode.ChildNodes[i].Name.ToLower() == "params")
                {
                    GetParamsFromTemplate(ADeviceNodeData, ADeviceNodeData.ParsedElement.XMLNode.ChildNodes[i]);
                    break;
                }
            BuildStandardParams(ADeviceNodeData);
            GetParamsData(null, ADeviceNodeData);
        }

        public void AddToListIsNeedReSaveForChangedTemplate(TDeviceNodeData ADeviceNodeData)
        {
            // Records the driver's BSubDevice.DeviceNo in IsNeedReSaveForChangedTemplateList only
            // once; repeated calls with the same number add nothing.
            if (IsNeedReSaveForChangedTemplateList.IndexOf(ADeviceNodeData.BSubDevice.DeviceNo) == -1)
                IsNeedReSaveForChangedTemplateList.Add(ADeviceNodeData.BSubDevice.DeviceNo);
        }


        /// <summary>
        /// Проверяет, есть ли у устройства удаляемые вложенные устройства, не созданные по умолчанию.
        /// </summary>
        private static bool IsChildDeleting(TDeviceNodeData ADeviceNodeData)
        {
            // Only direct children are checked: the result is true when any child not created by
            // default has IsAddDel set, and false for a device with no children.
            for (int i = 0; i < ADeviceNodeData.Count; i++)
                if (ADeviceNodeData[i].ParsedElement.IsDefaultNode == false)
                    if (ADeviceNodeData[i].ParsedElement.IsAddDel)
                        return true;
            return false;
        }

        /// <summary>
        /// Общий обработчик добавления узла для кнопки и для пункта меню.
        /// </summary>
		private void AddNodeClick(object sender, EventArgs e)
        {
            TAddingElementFromMenu AddingElementFromMenu;
            // The Tag of the clicked toolbar button or menu item must hold a
            // TAddingElementFromMenu, or the cast throws InvalidCastException. Because
            // ToolStripButton derives from ToolStripItem, both branches read the same Tag
            // property.
            ToolStripButton AddButton = (sender as ToolStripButton);
            if (AddButton != null)
                AddingElementFromMenu = (TAddingElementFromMenu)AddButton.Tag;
            else
                AddingElementFromMenu = (TAddingElementFromMenu)(sender as ToolStripItem).Tag;
            // The node template and its maximum count from the Tag decide what the multiple-add
            // form offers.
            ShowMultipleAddForm(AddingElementFromMenu.Node, AddingElementFromMenu.MaxCount);
        }
    }
}
