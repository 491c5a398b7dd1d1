/*
 * Runs the configurator window's UI handlers, working on the tree of TDeviceNodeData. It rebuilds
 * the TreeView from FTree, with each tree node's Tag pointing back to its data node; most handlers
 * cast the selected node's Tag to reach that data. Window layout, view style and selection are
 * kept as child elements of one XML file in the user's application data folder. SaveConfigParam
 * and LoadConfigParam each call CreateConfigFile first, so the file and its root element exist
 * before any read or write. Group handlers keep the two list boxes and the selected node's
 * GroupedList in step, then flag changes through OnChangedData. Import and export go through
 * TImportWaitForm with an extension library path read from the node's XML definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.Text;
using System.IO;
using System.Reflection;
using BastionCommonConst;
using TelnoLio.Bastion.IKDv2;

namespace DriverConfig
{
  public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
  {
    #region Закрытые методы.

    ///<summary>Обновить все дерево.</summary>
    ///<param name="ASelectedPath">Выделить элемент по пути.</param>
    public void UpdateAllTree(string ASelectedPath=null)
    {
      // BeginUpdate stops repainting while every node is rebuilt; the finally block makes sure
      // EndUpdate runs even if building a node throws.
      TreeView.BeginUpdate();
      try
      {
        TreeView.Nodes.Clear();
        // Each top-level data node becomes a root, and the recursion adds its descendants.
        // ASelectedPath restores the selection by matching TreeNode.FullPath.
        for (int i = 0; i < FTree.Count; i++) UpdateTreeChilds(null, FTree[i], ASelectedPath);
      }
      finally
      {
        TreeView.EndUpdate();
      }
    }

    ///<summary>Обновить все иерархические данные в дереве.</summary>
    ///<param name="ATreeNode">Родительский елемент в дереве.</param>
    ///<param name="ADataNode">Родительский елемент данных.</param>
    ///<param name="ASelectedPath">Выделить элемент по пути.</param>
    private void UpdateTreeChilds(TreeNode ATreeNode, TDeviceNodeData ADataNode, string ASelectedPath=null)
    {
      // Tag links the tree node back to its data node. The icon from the parsed element is reused
      // for the selected state so the image does not change on selection.
      TreeNode FNodeTmp = new TreeNode {Tag = ADataNode,Text = ADataNode.Name,ImageIndex=ADataNode.ParsedElement.IconIndex};
      FNodeTmp.SelectedImageIndex = FNodeTmp.ImageIndex;
      // The node is attached before its FullPath is compared below, because FullPath is built from
      // the chain of attached parents.
      if (ATreeNode == null) TreeView.Nodes.Add(FNodeTmp);
      else ATreeNode.Nodes.Add(FNodeTmp);
      // Children are added before the path check. If several nodes share the same path, the one
      // visited last ends up selected.
      for (int i = 0; i < ADataNode.Count; i++) UpdateTreeChilds(FNodeTmp, ADataNode[i], ASelectedPath);
      if (!string.IsNullOrEmpty(ASelectedPath)) if (FNodeTmp.FullPath == ASelectedPath) TreeView.SelectedNode = FNodeTmp;
    }


    ///<summary>Перейти в дочерний элемент по даблклику в дочернем списке.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ChildListView_DoubleClick(object sender, EventArgs e)
    {
      // The list item's index maps to the child tree node at the same index under the selected
      // tree node.
      if (ChildListView.SelectedItems.Count > 0)
      {
        int FIndex = ChildListView.SelectedItems[0].Index;
        // The list can hold more items than the selected node has children, and those extra items
        // are for adding. An index past the last child is ignored.
        if (TreeView.SelectedNode.Nodes.Count <= FIndex) return; //нельзя в добав.
        TreeView.SelectedNode = TreeView.SelectedNode.Nodes[FIndex];
      }
    }

    ///<summary>Сохраняем параметры формы.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ConfigForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // On close, configs are first reloaded for each driver ID collected in ReloadDrvList, and
      // then the layout is stored. Each SaveConfigParam call reloads and rewrites the whole
      // settings file.
      for (int i = 0; i < ReloadDrvList.Count; i++) FCore.DeviceManager.ReloadAllConfigByDriverID(ReloadDrvList[i], true);
      // The key joins TConst.FocusedNodes with the driver ID, so each driver keeps its own
      // selected path. ImportExportCommon reads the same key for a full import.
      SaveConfigParam(TConst.FocusedNodes+FTree.DrvID.ToString(), TreeView.SelectedNode?.FullPath);
      SaveConfigParam("FormTop", Top.ToString());
      SaveConfigParam("FormLeft", Left.ToString());
      SaveConfigParam("FormHeight", Height.ToString());
      SaveConfigParam("FormWidth", Width.ToString());
      // Stored as bool.ToString() text ("True"/"False"), which ConfigForm_Load reads back with
      // bool.TryParse.
      SaveConfigParam("IsMaximized", (this.WindowState == FormWindowState.Maximized).ToString());
      SaveConfigParam("FormSplitterLeft", SplitContainer.SplitterDistance.ToString());
      SaveConfigParam("ShowTextOnToolbar", ToolStripShowText.Checked.ToString());
    }

    ///<summary>Событие нажатия клавиши на д ереве объетов.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void TreeView_KeyDown(object sender, KeyEventArgs e)
    {
      // The Delete and Insert keys mirror the toolbar buttons and act only while those buttons are
      // enabled.
      switch (e.KeyCode)
      {
        case Keys.Delete:
          if (TreeView.SelectedNode != null && DelNodesButton.Enabled) DelNodesButton_Click(sender, EventArgs.Empty);
          break;
        case Keys.Insert:
          if (TreeView.SelectedNode != null && AddNodesButton.Enabled)
          {
            // When the node allows only one child type, that child is added at once through a
            // temporary button carrying AddNodesButton.Tag. Otherwise the context menu opens at
            // the node's top-left corner with its first item focused for keyboard choice.
            if (((TDeviceNodeData)TreeView.SelectedNode.Tag).AddingList.Count == 1)
              AddNodeClick(new ToolStripButton {Tag = AddNodesButton.Tag}, EventArgs.Empty);
            else
            {
              TreeContextMenu.Show(TreeView, new Point(TreeView.SelectedNode.Bounds.X,
                TreeView.SelectedNode.Bounds.Y));
              TreeContextMenu.Items[0].Select();
            }
          }
          break;
      }
    }

    ///<summary>Событие при смене вида дочернего отображения.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // The clicked item is marked Indeterminate, which serves as the "current view" marker, and
      // its siblings are unchecked. Only items with a Tag take part, because their Tag holds the
      // style number.
      SetToolbarTextView(ToolStripShowText.Checked);
      var FSender = (ToolStripMenuItem)sender;
      for (var i = 0; i < FSender.Owner.Items.Count; i++)
        if (FSender.Owner.Items[i].Tag != null && FSender.Tag != null)
          if ((FSender.Owner.Items[i] == FSender))
            ((ToolStripMenuItem)FSender.Owner.Items[i]).CheckState = CheckState.Indeterminate;
          else ((ToolStripMenuItem)FSender.Owner.Items[i]).CheckState = CheckState.Unchecked;
      // An item without a Tag, such as the show-text toggle, refreshes the toolbar but leaves the
      // view style unchanged.
      if (((ToolStripMenuItem)sender).Tag != null)
        ChangeChildViewStyle(int.Parse(((ToolStripMenuItem)sender).Tag.ToString()));
    }


    ///<summary>Событие Клика по кнопке изменения вида дочернего отображения.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ViewButton_ButtonClick(object sender, EventArgs e)
    {
      //сделать активным следующий вид
      if (TabControl.SelectedTab == ChildTabPage)
      {
        // The current style is found by its Indeterminate mark and stepped forward in a cycle. For
        // example, 4 becomes 5 and wraps to 1. This applies only while the child tab is shown.
        for (int i = 0; i < ViewButton.DropDownItems.Count; i++)
          if (ViewButton.DropDownItems[i].Tag != null)
            if (((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState == CheckState.Indeterminate)
            {
              var FChildViewStyleNo = int.Parse(ViewButton.DropDownItems[i].Tag.ToString());
              FChildViewStyleNo = FChildViewStyleNo + 1;
              if (FChildViewStyleNo > 4) FChildViewStyleNo = 1;
              ChangeChildViewStyle(FChildViewStyleNo);
              return;
            }
      }
    }

    ///<summary>Изменить вид дочерних объектов.</summary>
    ///<param name="AChildViewStyleNo">Стиль отображения.</param>
    ///<param name="AIsNeedToSave">Нужно сохранять в конфигурации.</param>
    private void ChangeChildViewStyle(int AChildViewStyleNo, bool AIsNeedToSave = true)
    {
      //изменить отметку вида
      for (int i = 0; i < ViewButton.DropDownItems.Count; i++)
        if (ViewButton.DropDownItems[i].Tag != null)
        {
          // Every item with a Tag must hold integer text, or int.Parse throws. The matching item
          // gets the Indeterminate mark.
          if (int.Parse(ViewButton.DropDownItems[i].Tag.ToString()) == AChildViewStyleNo)
            ((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState = CheckState.Indeterminate;
          else ((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState = CheckState.Unchecked;
        }
      //переключить вид дочернего объекта
      switch (AChildViewStyleNo)
      {
        // Styles 1 to 4 map to LargeIcon, List, Details and Tile. Any other number leaves the view
        // unchanged but still clears the marks and is saved.
        case 1:
          ChildListView.View = View.LargeIcon;
          break;
        case 2:
          ChildListView.View = View.List;
          break;
        case 3:
          ChildListView.View = View.Details;
          break;
        case 4:
          ChildListView.View = View.Tile;
          break;
      }
      // Column widths are recomputed for the new view as if the window had been resized.
      ConfigForm_ResizeEnd(null, EventArgs.Empty);
      // Passing AIsNeedToSave as false lets a caller apply a stored style without writing it back.
      if (AIsNeedToSave) SaveConfigParam("ChildViewStyle", AChildViewStyleNo.ToString());
    }

    ///<summary>Создание файла конфигурации.</summary>
    private string CreateConfigFile()
    {
      // The settings folder is created if it is missing, before the file inside it is checked.
      string FPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TConst.ConfigFilePath);
      if (!Directory.Exists(FPath)) Directory.CreateDirectory(FPath);
      string FKeyPath = Path.Combine(FPath, TConst.ConfigFileName);
      bool FConfiguratorCreated = true;
      try
      {
        // A trial load tells whether the file exists and parses. Any exception, whether a missing
        // file or malformed XML, marks it for recreation. XmlResolver is null, so external
        // resources are not resolved.
        var docs =
          new XmlDocument {XmlResolver = null};
        docs.Load(FKeyPath);
      }
      catch
      {
        FConfiguratorCreated = false;
      }
      // A missing or unreadable file is overwritten by a document holding only an empty
      // BastionConfigurator root. Any earlier settings in a corrupt file are lost.
      if (!File.Exists(FKeyPath) | !FConfiguratorCreated)
      {
        // A null encoding makes XmlTextWriter write UTF-8.
        XmlTextWriter writers =
          new XmlTextWriter(FKeyPath, null);
        writers.WriteStartDocument();
        writers.WriteStartElement("BastionConfigurator");
        writers.WriteEndElement();
        writers.Close();
      }
      return FKeyPath;
    }

    ///<summary>Сохранить параметр в файле настроек пользователя.</summary>
    ///<param name="AName">Имя параметра.</param>
    ///<param name="AValue">Значение параметра.</param>
    private void SaveConfigParam(string AName, string AValue)
    {
      // The file is validated and reloaded on every call, so consecutive saves each cost a full
      // read and write.
      string FConfigPath = CreateConfigFile();
      var Doc =
        new XmlDocument {XmlResolver = null};
      Doc.Load(FConfigPath);
      XmlNode FNode = null;
      // Only direct children of the root element are searched, by element name, and the first
      // match is reused.
      for (int i = 0; i < Doc.DocumentElement.ChildNodes.Count;i++ )
        if (Doc.DocumentElement.ChildNodes[i].Name == AName)
        {
          FNode = Doc.DocumentElement.ChildNodes[i];
          break;
        }
      // AName must be a valid XML element name, such as "FormTop", or CreateElement throws.
      if (FNode == null) FNode = Doc.CreateElement(AName);
      FNode.InnerText = AValue;
      // Appending an element that is already a child moves it to the end instead of duplicating
      // it, so the root holds one element per name.
      Doc.DocumentElement.AppendChild(FNode);
      try
      {
        // A failed save is swallowed, and that setting is simply not persisted.
        Doc.Save(FConfigPath);
      }
      catch
      {
      }
    }

    ///<summary>Загрузить параметр из файла настроек пользователя.</summary>
    ///<param name="AName">Имя параметра.</param>
    ///<returns>Значение параметра.</returns>
    private string LoadConfigParam(string AName)
    {
      // A missing name returns an empty string, which callers treat as "not set".
      string FConfigPath = CreateConfigFile();
      var Doc =
        new XmlDocument {XmlResolver = null};
      Doc.Load(FConfigPath);
      for (int i = 0; i < Doc.DocumentElement.ChildNodes.Count;i++ )
        if (Doc.DocumentElement.ChildNodes[i].Name == AName) return Doc.DocumentElement.ChildNodes[i].InnerText;
      return "";
    }

    ///<summary>Событие нажатия клавиши на дочернем объекте.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ChildListView_KeyDown(object sender, KeyEventArgs e)
    {
      // Enter acts like a double-click, Delete runs the delete menu handler, and Ctrl+A selects
      // all items.
      switch (e.KeyCode)
      {
        case Keys.Return:
          ChildListView_DoubleClick(sender, EventArgs.Empty);
          break;
        case Keys.Delete:
          DelListMenuItem_Click(sender, EventArgs.Empty);
          break;
        case Keys.A:
          if (e.Control)
          {
            // BeginUpdate avoids a redraw for each item while the whole list is selected.
            ChildListView.BeginUpdate();
            try
            {
              for (int i = 0; i < ChildListView.Items.Count; i++) ChildListView.SelectedIndices.Add(i);
            }
            finally
            {
              ChildListView.EndUpdate();
            }
          }
          break;
      }
    }

    ///<summary>Растянуть таблицу на все пространство.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ConfigForm_ResizeEnd(object sender, EventArgs e)
    {
      //растянуть колонки
      ChildListView.Columns[0].Width = (ChildListView.Width * 33) / 100;
      // The three columns take 33%, 33% and 30% of the list width. For a width of 600 that gives
      // 198, 198 and 180, leaving a small margin. The list must have at least three columns.
      ChildListView.Columns[1].Width = (ChildListView.Width * 33) / 100;
      ChildListView.Columns[2].Width = (ChildListView.Width * 30) / 100;
    }

    ///<summary>Задать вид пиктограмм тулбара.</summary>
    ///<param name="AIsShowText">Надо показывать текст возле пиктограммы.</param>
    private void SetToolbarTextView(bool AIsShowText)
    {
      // Every toolbar item switches between image-only and image plus text, and the menu check
      // state is kept in sync.
      for (int i = 0; i < ToolStrip.Items.Count; i++)
        if (AIsShowText) ToolStrip.Items[i].DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        else ToolStrip.Items[i].DisplayStyle = ToolStripItemDisplayStyle.Image;
      ToolStripShowText.Checked = AIsShowText;
    }

    ///<summary>Добавить выделенное в свободном списке.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupInButton_Click(object sender, EventArgs e)
    {
      // Moves the selected available devices into the group of the data node selected in the tree.
      if (TreeView.SelectedNode != null)
      {
        bool FIsSaved = false;
        GroupSelectedListBox.BeginUpdate();
        GroupAvailableListBox.BeginUpdate();
        try
        {
          // ToList takes a copy of the selection first, because removing items from the list box
          // changes SelectedItems during the loop.
          foreach (var FNode in GroupAvailableListBox.SelectedItems.Cast<TDeviceNodeData>().ToList())
          {
            GroupSelectedListBox.Items.Add(FNode);
            GroupAvailableListBox.Items.Remove(FNode);
            var FSelectedData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
            FSelectedData.GroupedList.Add(FNode);
            // IndexInGroup is the 1-based position after adding. For example, adding a third
            // member writes "3". It is written only when the element shows sorting.
            if (FSelectedData.ParsedElement.GroupIsShowSort) AddParam(FNode.Params, "IndexInGroup", FSelectedData.GroupedList.Count.ToString(), "");
            FSelectedData.IsChanged = true;
            FIsSaved = true;
          }
        }
        finally
        {
          // After any addition, every group member is flagged as changed, not only the newly added
          // ones.
          if (FIsSaved)
          {
            var FTreeDataNode = (TDeviceNodeData) TreeView.SelectedNode.Tag;
            if (FTreeDataNode != null)
              for (var i = 0; i < FTreeDataNode.GroupedList.Count; i++)
                FTreeDataNode.GroupedList[i].IsChanged = true;
          }
          GroupSelectedListBox.EndUpdate();
          GroupAvailableListBox.EndUpdate();
        }
        // OnChangedData runs once, after the list boxes finish updating, and only if something
        // moved.
        if (FIsSaved) OnChangedData();
      }
      SetEnableGroupButtons();
    }

    ///<summary>Удалить из группы выделенное.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupOutButton_Click(object sender, EventArgs e)
    {
      // A Tag of "0" on the selected list box makes removal do nothing. The Tag must hold integer
      // text.
      if (int.Parse(GroupSelectedListBox.Tag.ToString()) == 0) return;
      bool FIsSaved = false;
      GroupSelectedListBox.BeginUpdate();
      GroupAvailableListBox.BeginUpdate();
      try
      {
        foreach (var FNode in GroupSelectedListBox.SelectedItems.Cast<TDeviceNodeData>().ToList())
        {
          // When a filter other than the first entry is chosen, the removed device returns to the
          // available list only if some ancestor equals the filter node. For example, with filter
          // A and parents B then A, B fails and A matches.
          bool FIsNeedInGroup = true;
          if (GroupFilterComboBox.SelectedIndex > 0)
          {
            var FSelectedNode = FNode.Parent;
            while (FSelectedNode != null)
            {
              FIsNeedInGroup = FSelectedNode == GroupFilterComboBox.SelectedItem;
              FSelectedNode = FSelectedNode.Parent;
              if (FIsNeedInGroup) break;
            }
          }
          if (FIsNeedInGroup) GroupAvailableListBox.Items.Add(FNode);
          GroupSelectedListBox.Items.Remove(FNode);
          var FSelectedData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
          // The removed device loses its IndexInGroup parameter. The remaining members keep their
          // stored values and are only flagged as changed below.
          DelParam(FNode.Params, "IndexInGroup");
          FNode.IsChanged = true;
          FSelectedData.GroupedList.Remove(FNode);
          FSelectedData.IsChanged = true;
          FIsSaved = true;
        }
      }
      finally
      {
        // Every remaining member is flagged as changed. This step expects a node to be selected in
        // the tree.
        var FSelectedData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
        for (var i = 0; i < FSelectedData.GroupedList.Count; i++) FSelectedData.GroupedList[i].IsChanged = true;
        GroupSelectedListBox.EndUpdate();
        GroupAvailableListBox.EndUpdate();
      }
      if (FIsSaved) OnChangedData();
      SetEnableGroupButtons();
    }

    ///<summary>Подвинуть выделенные элементы на уровень вверх.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupUpButton_Click(object sender, EventArgs e)
    {
      MoveSelectedInGroup(true);
    }
    ///<summary>Подвинуть выделенные элементы на уровень вниз.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupDownButton_Click(object sender, EventArgs e)
    {
      MoveSelectedInGroup(false);
    }
    ///<summary>Подвинуть выделенные элементы на уровень [вверх | вниз].</summary>
    ///<param name="AIsUp">Направление.</param>
    private void MoveSelectedInGroup(bool AIsUp)
    {
      if (TreeView.SelectedNode != null && GroupSelectedListBox.SelectedIndices.Count > 0)
      {
        var FSelectedData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
        // FIsSelected records the new positions of the moved items so they can be selected again
        // after the list box is rebuilt.
        var FIsSelected = new bool[FSelectedData.GroupedList.Count];
        // передвигаем объекты в списке
        if (AIsUp)
        {
          // Moving up handles the selected indices in ascending order, one step each. For example,
          // 2 and 3 become 1 and 2. An item already at index 0 stops the loop; the Up button is
          // disabled in that case.
          for (var i = 0; i < GroupSelectedListBox.SelectedIndices.Count; i++)
          {
            int k = GroupSelectedListBox.SelectedIndices[i];
            if (k > 0)
            {
              var FNode = FSelectedData.GroupedList[k];
              FSelectedData.GroupedList.Remove(FNode);
              FSelectedData.GroupedList.Insert(k - 1, FNode);
              FIsSelected[k - 1] = true;
            }
            else return;
          }
        }
        else
          for (int i = GroupSelectedListBox.SelectedIndices.Count - 1; i >= 0; i--)
          {
            // Moving down handles the indices in descending order, so moving a lower item does not
            // shift one still waiting. For example, 1 and 2 in a list of four become 2 and 3.
            int k = GroupSelectedListBox.SelectedIndices[i];
            if (k < FSelectedData.GroupedList.Count - 1)
            {
              var FNode = FSelectedData.GroupedList[k];
              FSelectedData.GroupedList.Remove(FNode);
              FSelectedData.GroupedList.Insert(k + 1, FNode);
              FIsSelected[k + 1] = true;
            }
            else return;
          }
        // Order changes affect every member, so all of them are flagged as changed.
        for (var i = 0; i < FSelectedData.GroupedList.Count; i++) FSelectedData.GroupedList[i].IsChanged = true;
        // заполняем листбокс из исходного списка
        GroupSelectedListBox.BeginUpdate();
        try
        {
          // The list box is refilled from GroupedList, which holds the authoritative order, and
          // the moved items are selected again.
          GroupSelectedListBox.Items.Clear();
          for (var i = 0; i < FSelectedData.GroupedList.Count; i++)
          {
            GroupSelectedListBox.Items.Add(FSelectedData.GroupedList[i]);
            if (FIsSelected[i]) GroupSelectedListBox.SelectedItems.Add(FSelectedData.GroupedList[i]);
          }
        }
        finally
        {
          GroupSelectedListBox.EndUpdate();
        }
        FSelectedData.IsChanged = true;
        OnChangedData();
        SetEnableGroupButtons();
      }
    }

    ///<summary>Событие Выбор другой таблицы.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
    {
      //для четырех менюшек - свойства дочерних
      ToolStripViewBigIcons.Enabled = TabControl.SelectedTab == ChildTabPage;
      // The four view menu items work only while the child tab is active.
      ToolStripViewList.Enabled = TabControl.SelectedTab == ChildTabPage;
      ToolStripViewTable.Enabled = TabControl.SelectedTab == ChildTabPage;
      ToolStripViewTile.Enabled = TabControl.SelectedTab == ChildTabPage;
      // Button states are refreshed when the group tab is shown, since the lists may have changed
      // while it was hidden.
      if (TabControl.SelectedTab == GroupTabPage) SetEnableGroupButtons();
    }
    
    ///<summary>Установить опций доступности кнопок в группах.</summary>
    private void SetEnableGroupButtons()
    {
      // If a list has items but nothing selected, its first item is selected so the buttons below
      // have something to act on.
      if (GroupSelectedListBox.SelectedItems.Count == 0 && GroupSelectedListBox.Items.Count > 0)
        GroupSelectedListBox.SelectedIndices.Add(0);
      if (GroupAvailableListBox.SelectedItems.Count == 0 && GroupAvailableListBox.Items.Count > 0)
        GroupAvailableListBox.SelectedIndices.Add(0);
      GroupOutButton.Enabled = GroupSelectedListBox.SelectedItems.Count > 0;
      GroupInButton.Enabled = GroupAvailableListBox.SelectedItems.Count > 0;
      // Up is disabled when the first selected index is 0. Down is disabled when the last selected
      // index is the last item. This relies on SelectedIndices being in ascending order.
      GroupUpButton.Enabled = GroupSelectedListBox.SelectedIndices.Count > 0 && GroupSelectedListBox.SelectedIndices[0] != 0;
      GroupDownButton.Enabled = GroupSelectedListBox.SelectedIndices.Count > 0 &&
        GroupSelectedListBox.SelectedIndices[GroupSelectedListBox.SelectedIndices.Count - 1] < GroupSelectedListBox.Items.Count - 1;
    }

    ///<summary>Событие Выбранные в группах объекты.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupAnyListBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      SetEnableGroupButtons();
    }

    ///<summary>Событие Выбран другой объект иерархии.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupFilterComboBox_SelectedValueChanged(object sender, EventArgs e)
    {
      if (TreeView.SelectedNode != null)
      {
        // Index 0 means no filter and is passed as null. Any other entry is the data node to
        // filter by.
        if (GroupFilterComboBox.SelectedIndex == 0)
          FillAvailableDevicesFromGroup((TDeviceNodeData)TreeView.SelectedNode.Tag, null);
        else FillAvailableDevicesFromGroup((TDeviceNodeData)TreeView.SelectedNode.Tag,
          (TDeviceNodeData)GroupFilterComboBox.SelectedItem);
      }
    }

    ///<summary>В списке добавленных объетов нажали клавишу вверх-вниз.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void GroupSelectedListBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl+Up and Ctrl+Down reorder the group only while the matching button is visible. Setting
      // Handled stops the list box from also moving its selection.
      if (GroupUpButton.Visible && e.Control && e.KeyCode == Keys.Up)
      {
        MoveSelectedInGroup(true);
        e.Handled = true;
      }
      else if (GroupDownButton.Visible && e.Control && e.KeyCode == Keys.Down)
      {
        MoveSelectedInGroup(false);
        e.Handled = true;
      }
    }

    ///<summary>Копирование параметров из выбранного объекта в неограничено дочерние.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void CopyParamsButton_Click(object sender, EventArgs e)
    {
      if (TreeView.SelectedNode != null)
      {
        var FSelectedNode = (TDeviceNodeData)TreeView.SelectedNode.Tag;
        // Root nodes have no parent and are excluded. The copy dialog is modal.
        if (FSelectedNode.Parent != null) new CopyParamsForm(this, FSelectedNode).ShowDialog();
      }
    }

    ///<summary>Событие На загрузке формы конфигуратора.</summary>
    ///<param name="sender">Источник вызова.</param>
    ///<param name="e">Параметры.</param>
    private void ConfigForm_Load(object sender, EventArgs e)
    {
      // An empty value means the setting was never saved. A stored value that is not a number
      // makes int.Parse throw.
      string FStr = LoadConfigParam("FormHeight");
      if (FStr != "") Height = int.Parse(FStr);
      FStr = LoadConfigParam("FormWidth");
      if (FStr != "") Width = int.Parse(FStr);
      FStr = LoadConfigParam("IsMaximized");
      bool FIsMax;
      if (FStr != "" && bool.TryParse(FStr, out FIsMax) && FIsMax) WindowState = FormWindowState.Maximized;
      FStr = LoadConfigParam("FormTop");
      if (FStr != "") Top = int.Parse(FStr);
      FStr = LoadConfigParam("FormLeft");
      if (FStr != "") Left = int.Parse(FStr);
      FStr = LoadConfigParam("FormSplitterLeft");
      if (FStr != "") SplitContainer.SplitterDistance = int.Parse(FStr);
      // The property grid's height is set to 0 when the form loads.
      PropertyGrid.Height = 0;
      // A config passed in before loading triggers an automatic import once. It is then cleared,
      // so later imports ask for a file.
      if (FNewConfig != "" || FAllDriversConfig != null)
      {
        ImportExportCommon(true, true);
        FNewConfig = "";
        if (FAllDriversConfig != null)
        {
          FAllDriversConfig.Clear();
          FAllDriversConfig = null;
        }
      }
    }

    ///<summary>Откат к первоначальному состоянию.</summary>
    public void RollbackAll()
    {
      // Rebuilds the tree and group list from the core for this driver, which discards edits not
      // yet saved.
      TreeView.Nodes.Clear();
      GroupAvailableListBox.Items.Clear();
      CreateTree(FCore, FDrvID);
      OnActualizeData();
    }

    /// <summary>
    /// Part of the async callback: it sets the wait form's progress bar through Invoke so the
    /// change runs on the UI thread.
    /// </summary>
    public void SetProgress(int CurrentValue, int MaxValue)
    {
      // Maximum is set before Value, so a larger new value is not rejected by the old maximum. For
      // example, moving to 150 of 200 from a maximum of 100 works only in this order.
      Invoke((Action)(() => FImportWaitForm.ProgressBar.Maximum = MaxValue));
      Invoke((Action)(() => FImportWaitForm.ProgressBar.Value = CurrentValue));
    }

    /// <summary>
    /// Запомнить выбранный путь к файлу конфигурации
    /// </summary>
    /// <param name="APath">Путь к файлу.</param>
    private void SetFilePath(string APath)
    {
      // Called back by TDialogThread with the file path the user chose.
      FSelectedFilePath = APath;
    }

    /// <summary>Импорт файла конфигурации.</summary>
    /// <param name="sender">Источник вызова.</param>
    /// <param name="e">Параметры.</param>
    private void ImportButton_Click(object sender, EventArgs e)
    {
      ImportExportCommon(true);
    }
    /// <summary>Экспорт файла конфигурации.</summary>
    /// <param name="sender">Источник вызова.</param>
    /// <param name="e">Параметры.</param>
    private void ExportButton_Click(object sender, EventArgs e)
    {
      ImportExportCommon(false);
    }

    /// <summary>Метод выполнения экспорта или импорта конфигурации</summary>
    private void ImportExportCommon(bool AIsImport, bool AIsLoadConfigOnStart = false)
    {
      // Nothing happens without a selected node, because the extension settings are read from its
      // XML definition.
      if (TreeView.SelectedNode == null) return;
      // отыскиваем секцию текущего драйвера из которой читать
      string FExtensionPath = "";
      // By default, missed entries are deleted. Import looks for a "load" element and export for a
      // "save" element.
      bool FDeleteMissed = true;
      string FSearchTag = "load";
      if (!AIsImport) FSearchTag = "save";
      int FIterationCount = 0;
      TDeviceNodeData FNode = TreeView.SelectedNode.Tag as TDeviceNodeData;
      // цикл выполняется 2 раза, т.к. мы должны отыскать node только у первого тега
      do
      {
        // Scans the node's "config" children for the first load or save element and takes its
        // ExtensionPath and DeleteMissed attributes. The break leaves only the inner loop, so a
        // later config element can override these values.
        for (int i = 0; i < FNode.ParsedElement.XMLNode.ChildNodes.Count; i++)
        {
          XmlNode FChild = FNode.ParsedElement.XMLNode.ChildNodes[i];
          if (FChild.Name.ToLower() == "config")
          {
            for (int j = 0; j < FChild.ChildNodes.Count; j++)
            {
              XmlNode FGrandChild = FChild.ChildNodes[j];
              if (FGrandChild.Name.ToLower() == FSearchTag && FGrandChild.Attributes != null)
              {
                if (FGrandChild.Attributes["ExtensionPath"] != null)
                  FExtensionPath = FGrandChild.Attributes["ExtensionPath"].InnerText;
                // DeleteMissed must be "true" or "false" in any case; other text makes bool.Parse
                // throw.
                if (FGrandChild.Attributes["DeleteMissed"] != null)
                  FDeleteMissed = bool.Parse(FGrandChild.Attributes["DeleteMissed"].InnerText);
                break;
              }
            }
          }
        }
        // A second pass happens only when a pending config exists. A startup load moves to the top
        // node, and a manual run moves to that node's first child. Frames are refreshed and the
        // search repeats, with at most two passes.
        if (FExtensionPath == "" && (FNewConfig != "" || FAllDriversConfig != null))// не удалось прочитать библиотеку
        {
          // возможно у драйвера нету секции, которая должна быть всегда, проверяем драйвер верхнего уровня
          // или это Import сразу после запуска конфигуратора - тогда получим конфигу по всем драйверам
          if (AIsLoadConfigOnStart)
            TreeView.SelectedNode = TreeView.TopNode;
          else TreeView.SelectedNode = TreeView.TopNode.FirstNode;
          ShowFrames();
          FNode = TreeView.SelectedNode.Tag as TDeviceNodeData;
          FIterationCount++;
        }
      }
      while (FExtensionPath == "" && FIterationCount <= 1  && (FNewConfig != "" || FAllDriversConfig != null));
      // A relative ExtensionPath is resolved against the folder of the running assembly. For
      // example, "Ext\Lib.dll" becomes that folder plus "\Ext\Lib.dll", with GetFullPath
      // normalizing any "..". A missing library stops the operation.
      if (FExtensionPath != "")
      {
        // получаем полный путь
        string FDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (FDirectory != null)
          FExtensionPath = Path.GetFullPath(FDirectory + Path.DirectorySeparatorChar + FExtensionPath);
        if (!File.Exists(FExtensionPath))
        {
          MessageBox.Show("Не найдена библиотека расширения конфигуратора \"" + FExtensionPath + "\"", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
      }
      // The previous choice is cleared so that a cancelled dialog leaves an empty path.
      FSelectedFilePath = "";
      // Формируем имя файла конфигурации
      if (FNewConfig == "" && FAllDriversConfig == null)
      {
        try
        {
          // A file is chosen only when no pending config exists. SetFilePath is passed as the
          // callback for the chosen path, and any exception here is reported as a missing file.
          new TDialogThread(SetFilePath, AIsImport);
        }
        catch (Exception)
        {
          MessageBox.Show("Не найден файл конфигурации", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
      }
      if (AIsImport)
      {
        // Подготовка - чтение файла конфигурации
        string FFileConfig;
        if (FNewConfig == "" && FAllDriversConfig == null)
        {
          try
          {
            // An empty path means the dialog gave no file, so the import stops without a message.
            if (FSelectedFilePath == "") return;
            if (!File.Exists(FSelectedFilePath))
            {
              MessageBox.Show("Не найден файл конфигурации", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
              return;
            }
            // The file is read as text in the system's default encoding.
            FFileConfig = File.ReadAllText(FSelectedFilePath, Encoding.Default);
          }
          catch (Exception)
          {
            MessageBox.Show("Ошибка чтения файла конфигурации", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }
        }
        else FFileConfig = FNewConfig;

        // An empty text is accepted only when the all-drivers config is present.
        if (FFileConfig == "" && FAllDriversConfig == null)
          MessageBox.Show("Выбранный файл пустой", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
        {
          try
          {

            // The wait form receives the library path, the config text or all-drivers data, the
            // import flag and DeleteMissed.
            FImportWaitForm = new TImportWaitForm(this, FExtensionPath, FFileConfig, FAllDriversConfig, true, FDeleteMissed);
            // полный импорт всего тута
            if (FAllDriversConfig != null)
            {
              // A full import receives the remembered selected path for this driver. The tree is
              // then marked as changed or as up to date, depending on IsTreeChanged.
              FImportWaitForm.FullSystemImport(LoadConfigParam(TConst.FocusedNodes+FDrvID.ToString()));
              if (IsTreeChanged()) OnChangedData();
              else OnActualizeData();
            }
            else if (FImportWaitForm.RunImportExport(AIsLoadConfigOnStart))
            {
              // обновляем список параметров
              TDynamicObject DynamicObject = new TDynamicObject(this);
              // After a successful single import, the property grid, right frame, groups and child
              // list are rebuilt for the node that was searched.
              GetParamsData(DynamicObject, FNode);
              PropertyGrid.SelectedObject = DynamicObject;
              PropertyGrid.Site = DynamicObject.GetSite();
              ShowChildOnRightFrame();
              FillAllGroups(FNode);
              UpdateChildsFromSelectedNode();
              OnChangedData();
            }
          }
          catch (Exception ex)
          {
            // Errors from the extension library are logged with the driver ID and the message, and
            // then a shorter warning is shown.
            TLogCommonFunc.ErrorMes("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID + ": " + ex.Message);
            MessageBox.Show("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }
        }
      }
      else
      {
        // экспорт
        try
        {

          // Export passes the chosen file path where import passes the config text, with no
          // all-drivers data and DeleteMissed false.
          FImportWaitForm = new TImportWaitForm(this, FExtensionPath, FSelectedFilePath, null, false, false);
          FImportWaitForm.RunImportExport(false);
        }
        catch (Exception ex)
        {
          TLogCommonFunc.ErrorMes("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID + ": " + ex.Message);
          MessageBox.Show("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }
    }

    #endregion
  }
}
