/*
 * Drives the driver configurator window through its controls and checks what it saves into the
 * core's device database. TExportLibrary is the extension library that export calls. Its static
 * Refuse flag is shared by every test and is reset after the one test that sets it. Each test
 * builds a core with TUi.NewCore, runs its steps in one or more TUi.InConfigurator sessions, and
 * answers pop-up forms with a handler that returns true when it handled the form. The trailing
 * DialogResult values answer message boxes, and the returned list holds their captions. Only after
 * the session returns does the test read the saved devices back by SDN.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Bastion.Core;
using DriverConfig;
using Xunit;

namespace Zarya.Tests
{
    /// <summary>
    /// The configurator's extension library that 900.xml names for its devices: the export puts
    /// the tree under "Converted", or refuses while Refuse is set.
    /// </summary>
    public class TExportLibrary : IExtConfig
    {
        /// <summary>
        /// Static, so a refusal set by one test would reach any later export in the process; the
        /// export test clears it once its session has returned.
        /// </summary>
        public static bool Refuse;

        /// <summary>
        /// Import is never reached through this library here; a call would throw
        /// NotSupportedException.
        /// </summary>
        public Task<Tuple<bool, string>> ConfigImport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel) => throw new NotSupportedException();

        /// <summary>
        /// Drops the root's name and attributes and moves its child elements under a new
        /// "Converted" root, so "&lt;Device&gt;&lt;Params/&gt;&lt;/Device&gt;" comes back as
        /// "&lt;Converted&gt;&lt;Params/&gt;&lt;/Converted&gt;". While Refuse is set, it returns
        /// false with a message instead, and no XML is parsed.
        /// </summary>
        public Task<Tuple<bool, string>> ConfigExport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel) =>
            Task.FromResult(Refuse ? Tuple.Create(false, "Нет связи") : Tuple.Create(true, new XElement("Converted", XElement.Parse(AData).Elements()).ToString()));
    }

    /// <summary>
    /// The operator's work in the configurator, opened by TDriverConfig.Show on the stand-in
    /// host's database for driver 258 with the driver's template.
    /// </summary>
    public class ConfigEditTests
    {
        /// <summary>
        /// Separated by backslashes to match TreeNode.FullPath, which the first test compares it
        /// with; other tests append "\\Входы" and similar to reach child nodes.
        /// </summary>
        const string Controller = "Заря\\Сервер интеграции\\Линии связи RS-485\\Линия связи 1\\Контроллеры\\Контроллер 1";

        /// <summary>
        /// Lists the children of the saved device in stored order; the cast throws if that SDN is
        /// not a TSubDevice. It is called after a session ends, so it sees only what was saved.
        /// </summary>
        static string[] Names(TBastionCore ACore, int ASDN) => ((TSubDevice)ACore.Devices.GetSubDeviceBySdn(ASDN)).Children.Select(c => c.Name).ToArray();

        /// <summary>
        /// Two sessions run on one core. The first changes the view, text display and width and
        /// leaves the controller selected; the second checks that all of these were restored.
        /// </summary>
        [Fact]
        public void Browse_GridChildrenViewsToolbarHints_AndTheLayoutComesBack()
        {
            var LCore = TUi.NewCore();
            TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller);
                var LGrid = TUi.Find<PropertyGrid>(f, "PropertyGrid");
                // TypeDescriptor is used because the grid's object exposes its parameters through
                // descriptors, listed under their display names.
                Assert.Contains(TypeDescriptor.GetProperties(LGrid.SelectedObject).Cast<PropertyDescriptor>(), p => p.DisplayName == "Запрет тревоги днём");
                // The children list shows the controller's four folders in template order.
                Assert.Equal(new[] { "Входы", "Выходы", "Светильники", "Группы светильников" }, f.ChildListView.Items.Cast<ListViewItem>().Select(i => i.Text));
                var LTabs = TUi.Find<TabControl>(f, "TabControl");
                // The page that a node opens on is shown at once.
                Assert.True(LTabs.SelectedTab.Visible);
                // Selecting a folder switches the tabs to the children list page.
                TUi.Select(f, Controller + "\\Входы");
                Assert.Equal("ChildTabPage", LTabs.SelectedTab.Name);
                Assert.True(LTabs.SelectedTab.Visible);
                TUi.Select(f, Controller);
                // The children page is shown before the view buttons are tried, so their effect
                // lands on the visible list.
                LTabs.SelectedTab = LTabs.TabPages["ChildTabPage"];
                var LView = (ToolStripSplitButton)TUi.Tool(f, "ViewButton");
                LView.DropDownItems["ToolStripViewList"].PerformClick();
                Assert.Equal(View.List, f.ChildListView.View);
                LView.DropDownItems["ToolStripViewTile"].PerformClick();
                Assert.Equal(View.Tile, f.ChildListView.View);
                LView.DropDownItems["ToolStripShowText"].PerformClick();
                Assert.Equal(ToolStripItemDisplayStyle.ImageAndText, TUi.Tool(f, "SaveAllButton").DisplayStyle);
                // Clicking the split button's own part, not an item in its drop-down, takes the
                // list from Tile to LargeIcon here.
                LView.PerformButtonClick();
                Assert.Equal(View.LargeIcon, f.ChildListView.View);
                TUi.Tool(f, "CollapseButton").PerformClick();
                Assert.False(f.TreeView.SelectedNode.IsExpanded);
                // Expanding opens descendants too: the first child of the selected node is
                // expanded as well.
                TUi.Tool(f, "ExpandButton").PerformClick();
                Assert.True(f.TreeView.SelectedNode.Nodes[0].IsExpanded);
                // Raising the hover on the button is what makes the status bar show its hint.
                TUi.Call(TUi.Tool(f, "ExpandButton"), "OnMouseEnter", EventArgs.Empty);
                Assert.Equal("Развернуть узел", ((StatusStrip)TUi.Find<StatusStrip>(f, "StatusBar")).Items[0].Text);
                // The width is set last so that closing the window stores it; the second session
                // expects 777.
                f.Width = 777;
            });
            TUi.InConfigurator(LCore, f =>
            {
                Assert.Equal(777, f.Width);
                Assert.Equal(View.LargeIcon, f.ChildListView.View);
                Assert.Equal(Controller, f.TreeView.SelectedNode.FullPath);
                Assert.Equal(ToolStripItemDisplayStyle.ImageAndText, TUi.Tool(f, "SaveAllButton").DisplayStyle);
                ((ToolStripSplitButton)TUi.Tool(f, "ViewButton")).DropDownItems["ToolStripShowText"].PerformClick();
            });
        }

        /// <summary>
        /// Answers MultipleAddForm with ACount devices; false for any other window.
        /// </summary>
        static bool Add(Form ADialog, int ACount = 1)
        {
            // Other forms are left to the next handler in the chain, as the copy and import tests
            // do.
            if (!(ADialog is MultipleAddForm)) return false;
            // Single throws unless the form has exactly one counter. NumericUpDown throws if
            // ACount is outside its Minimum..Maximum range.
            ADialog.Controls.OfType<NumericUpDown>().Single().Value = ACount;
            ADialog.Controls.OfType<Button>().Single(b => b.Text == "Добавить").PerformClick();
            return true;
        }

        [Fact]
        public void Add_SeveralLampsWithDefaultNames_Save_TheDatabaseHasThem_AndTheDriverReloads()
        {
            var LCore = TUi.NewCore();
            int LReloaded = 0;
            // Records the driver id passed on reload; it stays 0 if no reload is asked for.
            LCore.Devices.ReloadRequested = id => LReloaded = id;
            TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller + "\\Светильники");
                // The folder already holds one lamp; Add(d, 3) adds three more, numbered 2 to 4 by
                // default.
                TUi.Tool(f, "AddNodesButton").PerformClick();
                Assert.Equal(new[] { "Светильник 1", "Светильник 2", "Светильник 3", "Светильник 4" }, f.TreeView.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text));
                // A name may begin with the address, or hold a "%" of its own.
                var LLamp = (TDeviceNodeData)f.TreeView.SelectedNode.Nodes[1].Tag;
                // "%A" is replaced by the node's address, giving "2-й светильник" for the second
                // lamp. A "%" not followed by A, as in "100%", is kept as written.
                Assert.Equal("2-й светильник", LLamp.GetDefaultName("%A-й светильник"));
                Assert.Equal("Светильник 100%", LLamp.GetDefaultName("Светильник 100%"));
                TUi.Tool(f, "SaveAllButton").PerformClick();
                // A disabled save button means nothing is left unsaved.
                Assert.False(TUi.Tool(f, "SaveAllButton").Enabled);
            }, d => Add(d, 3));
            Assert.Equal(new[] { "Светильник 1", "Светильник 2", "Светильник 3", "Светильник 4" }, Names(LCore, 13));
            // Every saved lamp has been given a positive SDN.
            Assert.All(((TSubDevice)LCore.Devices.GetSubDeviceBySdn(13)).Children, d => Assert.True(d.SDN > 0));
            // Saving asked the core to reload driver 258.
            Assert.Equal(258, LReloaded);
        }
    

        [Fact]
        public void Delete_ANode_AnItemOfTheChildrenList_AndANodesContents_SaveWritesIt()
        {
            var LCore = TUi.NewCore();
            // Three Yes answers and three captions, one for each deletion: the tree node, the list
            // item and the folder's contents.
            var LCaptions = TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller + "\\Светильники\\Светильник 1");
                TUi.Tool(f, "DelNodesButton").PerformClick();
                // Deleting the selected node moves the selection to its parent.
                Assert.Equal(Controller + "\\Светильники", f.TreeView.SelectedNode.FullPath);
                Assert.Empty(f.TreeView.SelectedNode.Nodes);
                TUi.Select(f, Controller + "\\Входы");
                var LTabs = TUi.Find<TabControl>(f, "TabControl");
                LTabs.SelectedTab = LTabs.TabPages["ChildTabPage"];
                f.ChildListView.Items[0].Selected = true;
                // The Delete key in the children list removes the selected first item, leaving the
                // other two.
                TUi.Call<Control>(f.ChildListView, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Assert.Equal(new[] { "Тампер", "Датчик освещенности" }, f.ChildListView.Items.Cast<ListViewItem>().Select(i => i.Text));
                TUi.Select(f, Controller + "\\Выходы");
                // On a folder, the delete button empties the folder; the folder node itself stays
                // selected.
                TUi.Tool(f, "DelNodesButton").PerformClick();
                Assert.Empty(f.TreeView.SelectedNode.Nodes);
                TUi.Tool(f, "SaveAllButton").PerformClick();
            }, null, 258, DialogResult.Yes, DialogResult.Yes, DialogResult.Yes);
            Assert.Equal(3, LCaptions.Count);
            Assert.Empty(Names(LCore, 13));
            // SDN 7 is read back with the same two names the children list kept.
            Assert.Equal(new[] { "Тампер", "Датчик освещенности" }, Names(LCore, 7));
            Assert.Empty(Names(LCore, 11));
        }

        [Fact]
        public void RollBack_AndClosingWithUnsavedChanges_CancelKeepsTheWindow_NoDropsTheChanges()
        {
            var LCore = TUi.NewCore();
            bool LStillOpen = false;
            // Five answers, five captions. The answers go, in turn, to the first deletion, the
            // rollback, the second deletion, the Close call (Cancel keeps the form open, as
            // LStillOpen shows) and the closing when the session ends (No drops the second
            // deletion).
            var LCaptions = TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller + "\\Светильники\\Светильник 1");
                TUi.Tool(f, "DelNodesButton").PerformClick();
                // Rolling back restores the deleted lamp from the database without saving.
                TUi.Tool(f, "ReloadButton").PerformClick();
                TUi.Select(f, Controller + "\\Светильники");
                Assert.Equal(new[] { "Светильник 1" }, f.TreeView.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text));
                TUi.Select(f, Controller + "\\Светильники\\Светильник 1");
                TUi.Tool(f, "DelNodesButton").PerformClick();
                f.Close();
                LStillOpen = f.Visible;
            }, null, 258, DialogResult.Yes, DialogResult.Yes, DialogResult.Yes, DialogResult.Cancel, DialogResult.No);
            Assert.True(LStillOpen);
            Assert.Equal(5, LCaptions.Count);
            // The lamp is still saved, because neither deletion was ever written.
            Assert.Equal(new[] { "Светильник 1" }, Names(LCore, 13));
        }
    

        /// <summary>
        /// Types AText into the grid row ADisplayName as the grid does (through the row's
        /// converter) and commits it.
        /// </summary>
        static void Edit(ConfigForm AForm, string ADisplayName, string AText)
        {
            // Selecting the row is what makes the form refresh the grid, which is why the item is
            // read again below.
            var LGrid = TUi.Find<PropertyGrid>(AForm, "PropertyGrid");
            LGrid.SelectedGridItem = Row(AForm, ADisplayName);
            // The form refreshes the grid on every change of row; the row stays selected.
            GridItem LItem = LGrid.SelectedGridItem;
            Assert.Equal(ADisplayName, LItem.Label);
            object LOld = LItem.Value;
            // The row's converter turns the text into the property's type, for example "9090" into
            // a number or "Да" into a yes/no value, before it is set.
            LItem.PropertyDescriptor.SetValue(LGrid.SelectedObject, LItem.PropertyDescriptor.Converter.ConvertFromString(AText));
            // Setting a value through the descriptor does not raise the grid's
            // PropertyValueChanged event, so the form's handler is called directly with the old
            // value.
            TUi.Call(AForm, "PropertyGrid_PropertyValueChanged", LGrid, new PropertyValueChangedEventArgs(LItem, LOld));
        }

        /// <summary>
        /// The grid row ADisplayName of the selected device.
        /// </summary>
        static GridItem Row(ConfigForm AForm, string ADisplayName)
        {
            // The grid's tree is climbed from the selected item up to its root.
            GridItem LRoot = TUi.Find<PropertyGrid>(AForm, "PropertyGrid").SelectedGridItem;
            while (LRoot.Parent != null) LRoot = LRoot.Parent;
            // Rows sit two levels below the root, under their category items when the grid groups
            // by category. First throws if no row has the label.
            return LRoot.GridItems.Cast<GridItem>().SelectMany(g => g.GridItems.Cast<GridItem>()).First(g => g.Label == ADisplayName);
        }

        /// <summary>
        /// Whether the grid shows the row ADisplayName as changed from its default.
        /// </summary>
        static bool Modified(ConfigForm AForm, string ADisplayName) => Row(AForm, ADisplayName).PropertyDescriptor.ShouldSerializeValue(TUi.Find<PropertyGrid>(AForm, "PropertyGrid").SelectedObject);

        [Fact]
        public void Edit_ServerParameters_StringIntPassword_ReadOnlyStays()
        {
            var LCore = TUi.NewCore();
            bool LGuidReadOnly = false;
            // No answers are given, and the empty caption list shows that editing and saving the
            // server raised no message box.
            var LCaptions = TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, "Заря\\Сервер интеграции");
                var LGrid = TUi.Find<PropertyGrid>(f, "PropertyGrid");
                LGuidReadOnly = TypeDescriptor.GetProperties(LGrid.SelectedObject).Cast<PropertyDescriptor>().Single(p => p.DisplayName == "GUID конфигурации").IsReadOnly;
                Assert.False(Modified(f, "Порт HTTP"));
                Edit(f, "Порт HTTP", "9090");
                Edit(f, "Пароль", "secret");
                Edit(f, "IP-адрес", "127.0.0.2");
                Assert.True(Modified(f, "Порт HTTP"));
                // An untouched row keeps its default, and it is saved as "8081" below.
                Assert.False(Modified(f, "Порт TCP"));
                TUi.Tool(f, "SaveAllButton").PerformClick();
            });
            Assert.True(LGuidReadOnly);
            Assert.Empty(LCaptions);
            var LServer = ((TSubDevice)LCore.Devices.GetSubDeviceBySdn(2)).Params;
            Assert.Equal(new[] { "9090", "8081", "127.0.0.2" }, new[] { LServer.ReadStr("PortHTTP"), LServer.ReadStr("PortTCP"), LServer.ReadStr("IPAddress") });
            // The password is stored encrypted; decrypting the stored text gives back what was
            // typed.
            Assert.Equal("secret", BastionCommonConst.TEncryptorDecryptor.Decrypt(LServer.ReadStr("PassForDigest")));
        }
    

        [Fact]
        public void CopyParams_FromAnotherControllerOfTheSameType()
        {
            var LCore = TUi.NewCore();
            TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller);
                // The controller's setting is changed first so there is something to copy, and it
                // is saved together with the copy.
                Edit(f, "Запрет тревоги днём", "Да");
                // Taking the controller's name off the path selects the "Контроллеры" folder,
                // where Add(d) creates "Контроллер 2".
                TUi.Select(f, Controller.Replace("\\Контроллер 1", ""));
                TUi.Tool(f, "AddNodesButton").PerformClick();
                TUi.Select(f, Controller.Replace("Контроллер 1", "Контроллер 2"));
                var LCopy = TUi.Find<Button>(f, "CopyParamsButton");
                Assert.True(LCopy.Enabled);
                TUi.Click(LCopy);
                TUi.Tool(f, "SaveAllButton").PerformClick();
            }, d =>
            {
                if (Add(d)) return true;
                if (!(d is CopyParamsForm)) return false;
                var LList = d.Controls.OfType<ListBox>().Single();
                // Only the other controller of the same type is offered, not the controller being
                // edited.
                Assert.Equal(new[] { "Контроллер 1" }, LList.Items.Cast<TDeviceNodeData>().Select(n => n.Name));
                LList.SelectedIndex = 0;
                d.Controls.OfType<Button>().Single(b => b.Text == "Копировать").PerformClick();
                return true;
            });
            Assert.Equal(new[] { "Контроллер 1", "Контроллер 2" }, Names(LCore, 5));
            var LSecond = ((TSubDevice)LCore.Devices.GetSubDeviceBySdn(5)).Children[1];
            // Compared in lower case, since the stored text of a true value may read "True".
            Assert.Equal("true", LSecond.Params.ReadStr("DisableDayAlarm").ToLower());
        }
    

        [Fact]
        public void Groups_FilterAddReorderRemove_ADeletedDeviceLeaves_AndTheOrderIsSaved()
        {
            var LCore = TUi.NewCore();
            TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, Controller + "\\Светильники");
                TUi.Tool(f, "AddNodesButton").PerformClick();
                TUi.Select(f, Controller + "\\Группы светильников\\Группа светильников 1");
                var LTabs = TUi.Find<TabControl>(f, "TabControl");
                LTabs.SelectedTab = LTabs.TabPages["GroupTabPage"];
                var LFilter = TUi.Find<ComboBox>(f, "GroupFilterComboBox");
                // The filter's first item is plain text and the others are device nodes, so each
                // is shown by its Name or by ToString.
                Assert.Equal(new[] { "<все устройства>", "Контроллер 1" }, LFilter.Items.Cast<object>().Select(i => (i as TDeviceNodeData)?.Name ?? i.ToString()));
                LFilter.SelectedIndex = 1;
                var LAvailable = TUi.Find<ListBox>(f, "GroupAvailableListBox");
                var LSelected = TUi.Find<ListBox>(f, "GroupSelectedListBox");
                Assert.Equal(new[] { "Светильник 1", "Светильник 2" }, LAvailable.Items.Cast<TDeviceNodeData>().Select(d => d.Name));
                LAvailable.SelectedIndex = 0;
                TUi.Click(TUi.Find<Button>(f, "GroupInButton"));
                // After the first move, the remaining lamp is at index 0 again.
                LAvailable.SelectedIndex = 0;
                TUi.Click(TUi.Find<Button>(f, "GroupInButton"));
                LSelected.SelectedIndex = 1;
                // Clearing index 0 leaves only the second item selected, even if the list allows
                // several selections.
                LSelected.SetSelected(0, false);
                TUi.Click(TUi.Find<Button>(f, "GroupUpButton"));
                Assert.Equal(new[] { "Светильник 2", "Светильник 1" }, LSelected.Items.Cast<TDeviceNodeData>().Select(d => d.Name));
                // This save fixes the order 2, 1. The later removal and deletion are dropped by
                // the No answered when the session closes.
                TUi.Tool(f, "SaveAllButton").PerformClick();
                LSelected.SelectedIndex = 1;
                LSelected.SetSelected(0, false);
                // Index 1 is now "Светильник 1", which goes back to the available list.
                TUi.Click(TUi.Find<Button>(f, "GroupOutButton"));
                Assert.Equal(new[] { "Светильник 1" }, LAvailable.Items.Cast<TDeviceNodeData>().Select(d => d.Name));
                // A deleted device leaves the group.
                TUi.Select(f, Controller + "\\Светильники\\Светильник 2");
                TUi.Tool(f, "DelNodesButton").PerformClick();
                TUi.Select(f, Controller + "\\Группы светильников\\Группа светильников 1");
                // The group list is empty here because lamp 1 was moved out and lamp 2 was
                // deleted.
                Assert.Empty(TUi.Find<ListBox>(f, "GroupSelectedListBox").Items);
            }, d => Add(d), 258, DialogResult.Yes, DialogResult.No);
            var LGroup = (TSubDevice)LCore.Devices.GetSubDeviceBySdn(16);
            Assert.Equal(new[] { "Светильник 2", "Светильник 1" }, LGroup.Groups[1].Select(d => d.Name));
            // The saved IndexInGroup follows the order in the list, counted from 0.
            Assert.Equal(new[] { "0", "1" }, LGroup.Groups[1].Select(d => ((TSubDevice)d).Params.ReadStr("IndexInGroup")));
        }
    

        [Fact]
        public void ParameterTypes_BadValueAndEscape_VisibleAndRequiredRules_AddingFromTheMenuOfClasses_FromASmallTemplate()
        {
            var LCore = TUi.NewCore("Types.xml");
            System.Collections.Generic.List<string> LCaptions;
            string LScript = null, LFolder = null;
            var LCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The configurator stores fractions with a decimal comma, as on its users' machines.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            try
            {
            LCaptions = TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, "Типы\\Устройство 1");
                var LGrid = TUi.Find<PropertyGrid>(f, "PropertyGrid");
                var LProperties = TypeDescriptor.GetProperties(LGrid.SelectedObject).Cast<PropertyDescriptor>().ToDictionary(p => p.DisplayName);
                System.Drawing.Design.UITypeEditor Editor(string AName) => (System.Drawing.Design.UITypeEditor)LProperties[AName].GetEditor(typeof(System.Drawing.Design.UITypeEditor));
                // Under ru-RU, the fraction is shown with a decimal comma.
                Assert.Equal("1,5", LProperties["Уровень"].GetValue(LGrid.SelectedObject));
                Assert.Equal(new[] { "День", "Ночь" }, LProperties["Режим"].Attributes.OfType<TValueListAttribute>().Single().ValueList);
                Assert.Contains("Устройство 2", LProperties["Парное устройство"].Attributes.OfType<TValueDevListAttribute>().Single().ValueList.Select(d => d.Name));
                Assert.Equal("TFilePathEditor", Editor("Сценарий").GetType().Name);
                Assert.Equal("TDirPathEditor", Editor("Папка").GetType().Name);
                Assert.Equal("TCalcConverter", LProperties["Код"].Converter.GetType().Name);
                Assert.Equal("TDefaultNameEditor", Editor("Название").GetType().Name);
                // The formula: its own address, the parent's and the grandparent's (in lower case), after text.
                GridItem LCode = Row(f, "Код");
                Assert.Equal("Код устройства 2/1", LCode.PropertyDescriptor.Converter.ConvertToString((ITypeDescriptorContext)LCode, LCode.Value));
                LScript = Path.GetTempFileName();
                // Sets the answer for the next file dialog, so the script editor returns LScript.
                TUi.FileDialog(LScript);
                Edit(f, "Сценарий", (string)Editor("Сценарий").EditValue(null, null, ""));
                TUi.FileDialog(null);
                LFolder = (string)Editor("Папка").EditValue(null, null, Path.GetTempPath());
                Edit(f, "Папка", LFolder);
                Assert.True(f.TreeView.Enabled);
                Assert.False(Modified(f, "Режим"));
                Edit(f, "Режим", "День");
                Assert.True(Modified(f, "Режим"));
                // 20 is refused. The tree is disabled while the row holds the bad value, and
                // Escape must undo it.
                Edit(f, "Уровень", "20");
                Assert.False(f.TreeView.Enabled);
                // Escape is pressed in the grid, where the focus is while the row is locked.
                TUi.Call<Control>(LGrid, "ProcessCmdKey", Message.Create(LGrid.Handle, 0x100, (IntPtr)27, IntPtr.Zero), Keys.Escape);
                Assert.True(f.TreeView.Enabled);
                // Escape restored the last good value, "1,5".
                Assert.Equal("1,5", LProperties["Уровень"].GetValue(LGrid.SelectedObject));
                Edit(f, "Уровень", "2,5");
                TUi.Select(f, "Типы");
                // The add menu is a private field, so it is read by reflection.
                var LClasses = ((ToolStripMenuItem)typeof(ConfigForm).GetField("AddMenuItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)).DropDownItems;
                Assert.Equal(new[] { "Устройство", "Выход", "Вход тревоги" }, LClasses.Cast<ToolStripItem>().Select(i => i.Text));
                // "Устройство" is listed but disabled, so that class cannot be added under "Типы"
                // here.
                Assert.False(LClasses[0].Enabled);
                // Clicking "Выход" opens MultipleAddForm, where the handler checks that the
                // maximum is 3 and adds two outputs, "Выход 3" and "Выход 4".
                TUi.Call(LClasses[1], "OnClick", EventArgs.Empty);
                // The power is shown for a lamp only.
                TUi.Select(f, "Типы\\Выход 3");
                // Of the types that may still be added here, its own is the one chosen.
                var LTypes = Row(f, "Тип устройства").PropertyDescriptor.Attributes.OfType<TValueListAttribute>().Single();
                Assert.Equal(new[] { "Выход", "Тревожный вход" }, LTypes.ValueList);
                // Index 0 of the list, "Выход", is the node's own type.
                Assert.Equal(0, LTypes.DefaultIndex);
                // An address that is not a number is refused, as a bad value is.
                Edit(f, "Адрес", "три");
                // The address kept its old value, 3.
                Assert.Equal(3, ((TDeviceNodeData)f.TreeView.SelectedNode.Tag).Addr);
                Assert.Contains(TypeDescriptor.GetProperties(LGrid.SelectedObject).Cast<PropertyDescriptor>(), p => p.DisplayName == "Мощность");
                Edit(f, "Вид", "Реле");
                // Choosing "Реле" removes the power row from the grid.
                Assert.DoesNotContain(TypeDescriptor.GetProperties(LGrid.SelectedObject).Cast<PropertyDescriptor>(), p => p.DisplayName == "Мощность");
                // The required script is empty: the first answer declines to save, the second saves anyway.
                TUi.Tool(f, "SaveAllButton").PerformClick();
                Assert.True(TUi.Tool(f, "SaveAllButton").Enabled);
                TUi.Tool(f, "SaveAllButton").PerformClick();
                Assert.False(TUi.Tool(f, "SaveAllButton").Enabled);
                // The device that a reference points at is deleted: the reference is cleared.
                TUi.Select(f, "Типы\\Устройство 2");
                TUi.Tool(f, "DelNodesButton").PerformClick();
                // The No, Yes, Yes answers go to the two saves and to this deletion; the reference
                // is cleared to "0" in the saved data.
                TUi.Tool(f, "SaveAllButton").PerformClick();
            }, d =>
            {
                if (!(d is MultipleAddForm)) return false;
                Assert.Equal(3, d.Controls.OfType<NumericUpDown>().Single().Maximum);
                return Add(d, 2);
            }, 900, DialogResult.No, DialogResult.Yes, DialogResult.Yes);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = LCulture;
            }
            // All three message boxes carry the driver's caption.
            Assert.Equal(Enumerable.Repeat("Конфигуратор драйвера \"Типы\"", 3), LCaptions);
            Assert.Equal(new[] { "Устройство 1", "Выход 3", "Выход 4" }, Names(LCore, 1));
            var LParams = ((TSubDevice)LCore.Devices.GetSubDeviceBySdn(2)).Params;
            // A trailing '/' is trimmed from both sides so that only the folder itself is
            // compared.
            Assert.Equal(new[] { "День", "2,5", LScript, Path.GetTempPath().TrimEnd('/'), "0" }, new[] { LParams.ReadStr("Mode"), LParams.ReadStr("Level"), LParams.ReadStr("Script"), LParams.ReadStr("Folder").TrimEnd('/'), LParams.ReadStr("Partner") });
        }

        [Fact]
        public void Export_ThroughTheTemplatesLibrary_WritesWhatItGives_ARefusalEndsTheExport()
        {
            var LCore = TUi.NewCore("Types.xml");
            string LFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var LCaptions = TUi.InConfigurator(LCore, f =>
            {
                TUi.Select(f, "Типы\\Устройство 1");
                TUi.FileDialog(LFile);
                // The driver's library wraps the exported tree, and the file is written from what
                // it returns.
                TUi.Click(TUi.Find<Button>(f, "ExportButton"));
                TExportLibrary.Refuse = true;
                TUi.FileDialog(LFile + ".2");
                // With Refuse set, the export ends, and the second file is never written.
                TUi.Click(TUi.Find<Button>(f, "ExportButton"));
            }, null, 900);
            // Cleared after the session so later tests export normally.
            TExportLibrary.Refuse = false;
            XElement LWritten = XElement.Load(LFile);
            Assert.Equal("Converted", LWritten.Name.LocalName);
            // Params sits directly under the new root because the library kept the root's children
            // and dropped the root element itself.
            Assert.Contains(LWritten.Element("Params").Elements(), p => (string)p.Attribute("ID") == "Partner");
            Assert.False(File.Exists(LFile + ".2"));
            // No answers were given, yet two message boxes were shown: one with the driver caption
            // and one with the export caption.
            Assert.Equal(new[] { "Конфигуратор драйвера \"Типы\"", "Экспорт данных в файл" }, LCaptions);
        }

        [Fact]
        public void ExportAndImport_TheBranchAndItsSecurityGroups_BadFilesGiveTheirMessages_TheLinkClearsIt()
        {
            const string Server = "Заря\\Сервер интеграции";
            string LFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), LBad = Path.GetTempFileName(), LEmpty = Path.GetTempFileName();
            File.WriteAllText(LBad, "<Config><Device");
            var LFrom = TUi.NewCore();
            var LGUO = (THWOPSGroupInfo)LFrom.GetDriverInstHWGroupInfo(1);
            // Hardware group 3 is given lamp SDN 14 with true, which the import later reads back
            // as CanDisarm.
            LGUO.Add(0, false);
            LGUO.Add(3, true).DeviceInfoList.Add(LFrom.Devices.GetSubDeviceBySdn(14), true);
            // A second lamp group at address 2 is added, and lamp 14 is placed in both groups
            // below, so the file holds two groups.
            var LSecondGroup = (TSubDevice)LFrom.Devices.GetSubDeviceBySdn(15).AddChild(13, true);
            LSecondGroup.Name = "Группа светильников 2";
            LSecondGroup.Address = 2;
            foreach (var LGroup in new[] { LFrom.Devices.GetSubDeviceBySdn(16), LSecondGroup })
                LGroup.AddGroupChild(1, LFrom.Devices.GetSubDeviceBySdn(14));
            var LCaptions = TUi.InConfigurator(LFrom, f =>
            {
                TUi.Select(f, Server);
                TUi.FileDialog(LFile);
                TUi.Click(TUi.Find<Button>(f, "ExportButton"));
            });
            Assert.Single(LCaptions);
            // The file records the hardware group's address as an attribute.
            Assert.Contains("GUOAddr=\"3\"", File.ReadAllText(LFile));
            // Each lamp group has an ID of its own.
            Assert.Equal(2, XElement.Load(LFile).Descendants("Group").Select(g => (string)g.Attribute("ID")).Distinct().Count());

            var LTo = TUi.NewCore();
            string[] LDeleting = null;
            (string, string, bool) LImported = default;
            LCaptions = TUi.InConfigurator(LTo, f =>
            {
                TUi.Select(f, Controller + "\\Светильники");
                // An extra lamp is added first; it is not in the file, so the import lists it for
                // deletion.
                TUi.Tool(f, "AddNodesButton").PerformClick();
                TUi.Select(f, Server);
                TUi.FileDialog(LFile);
                TUi.Click(TUi.Find<Button>(f, "ImportButton"));
                TUi.Select(f, Controller + "\\Светильники");
                // After the import, only the exported lamp remains.
                Assert.Equal(new[] { "Светильник 1" }, f.TreeView.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text));
                TUi.Tool(f, "SaveAllButton").PerformClick();
                var LGroup = ((THWOPSGroupInfo)LTo.GetDriverInstHWGroupInfo(1)).Groups.Single(g => g.Address == 3);
                // The group is read from the core after saving, because the import reaches the
                // database only on save.
                LImported = (LGroup.Name, LGroup.Devices.Single().Device.Name, LGroup.Devices.Single().CanDisarm);
                TUi.Select(f, Server);
                // An unparsable file and an empty file are each imported, and each gives its own
                // message box.
                TUi.FileDialog(LBad);
                TUi.Click(TUi.Find<Button>(f, "ImportButton"));
                TUi.FileDialog(LEmpty);
                TUi.Click(TUi.Find<Button>(f, "ImportButton"));
                var LLink = TUi.Find<LinkLabel>(f, "ImportClearLink");
                // The link empties the selected server branch.
                TUi.Call(LLink, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(LLink.Links[0]));
                // What the template puts under every server stays, empty.
                Assert.Equal(new[] { "Линии связи RS-485", "Сетевые группы" }, f.TreeView.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The RS-485 folder is left with no devices.
                Assert.Empty((TDeviceNodeData)f.TreeView.SelectedNode.Nodes[0].Tag);
            }, d =>
            {
                if (Add(d)) return true;
                if (!(d is ImportChangeForm LChanges)) return false;
                // Only leaves are collected, so the result is the devices that will be deleted,
                // not the folders above them.
                LDeleting = LChanges.DeletingTreeView.Nodes.Cast<TreeNode>().SelectMany(TUi.All).Where(n => n.Nodes.Count == 0).Select(n => n.Text).ToArray();
                // Setting DialogResult on a modal form closes it with that answer.
                d.DialogResult = DialogResult.Yes;
                return true;
            }, 258, DialogResult.OK, DialogResult.OK, DialogResult.Yes, DialogResult.No);
            Assert.Equal(new[] { "Светильник 2" }, LDeleting);
            Assert.Equal(new[] { "Импорт данных из файла", "Конфигуратор драйвера \"Заря\"", "Конфигуратор драйвера \"Заря\"", "Конфигуратор драйвера \"Заря\"" }, LCaptions);
            Assert.Equal(new[] { "Светильник 1" }, Names(LTo, 13));
            // The imported hardware group keeps its name, its single lamp and the CanDisarm flag.
            Assert.Equal(("Аппаратная группа 3", "Светильник 1", true), LImported);
        }
    }
}
