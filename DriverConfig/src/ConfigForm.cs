/*
 * Configures one driver's device tree in a Windows Forms window, restoring the child-list view
 * style and toolbar-text setting as it opens. CreateTree finds the driver's XML template and
 * checks the configurator version it asks for. It then hands the core, driver ID, template and
 * saved focused-node key to a modal wait form for loading, and afterwards calls
 * TreeView_AfterSelect. That handler rebuilds the add and delete commands from the selected node's
 * allowed child classes and limits, then shows its frames. ShowParamInFrame turns one template
 * parameter into a typed property-grid entry, and ShowPage and HidePage keep the tabs in a fixed
 * order. FFocusLockedProperty is shared state: while it is set, node selection is ignored and
 * Escape restores the old value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using BastionCommonConst;

namespace DriverConfig
{
    /// <summary>
    /// Форма конфигуратора драйверов
    /// </summary>
    public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
    {
        /// <summary>
        /// Set only by CreateTree; while it is null, CreateTree skips the logic-device count that
        /// picks the singular caption.
        /// </summary>
        private Jaldevan.Bastion.Com.IBCore FCore;
        /// <summary>
        /// Ядро Бастиона
        /// </summary>
        public Jaldevan.Bastion.Com.IBCore Core { get { return FCore; } }
        /// <summary>
        /// Set by CreateTree and used for the template file name "&lt;ID&gt;.xml", for error texts
        /// and for the saved focused-nodes key.
        /// </summary>
        private int FDrvID;
        /// <summary>
        /// Идентификатор настраиваемого драйвера
        /// </summary>
        public int DrvID { get { return FDrvID; } }
        /// <summary>
        /// Cleared by CreateTree before each load; it is otherwise assigned through Tree or
        /// SetTree.
        /// </summary>
        private TDrvsNodeData FTree;
        /// <summary>
        /// Дерево параметров драйвера
        /// </summary>
        public TDrvsNodeData Tree
        {
            set { FTree = value; }
            get { return FTree; }
        }
        /// <summary>
        /// Список параметров классов, добавляемых в текущий узел драйвера
        /// </summary>
        private List<TParsedElement> FAddingList = new List<TParsedElement>();

        /// <summary>
        /// Ячейка, не позволяющая сменять текущий узел в дереве
        /// </summary>
        private GridItem FFocusLockedProperty;

        /// <summary>
        /// Список ID драйверов, которые нужно перезагрузить при выходе из конфигуратора
        /// </summary>
        public readonly List<int> ReloadDrvList = new List<int>();

        /// <summary>
        /// Список ID драйверов, для которых были изменены параметры с загрузкой шаблонов
        /// </summary>
        public readonly List<int> IsNeedReSaveForChangedTemplateList = new List<int>();

        /// <summary>
        /// Форма, отображаемая на время ожидания импорта из драйвера
        /// </summary>
        private TImportWaitForm FImportWaitForm;

        /// <summary>
        /// Список параметров, которые есть в шаблоне драйвера, но относятся к другому драйверу
        /// </summary>
        private readonly List<TParamAsNode> FParamAsNodeList = new List<TParamAsNode>();
        private string FSelectedFilePath = "";

        /// <summary>
        /// Filled by the first constructor only; the dictionary constructor leaves it null.
        /// </summary>
        private string FNewConfig;
        /// <summary>
        /// Filled by the dictionary constructor only, keyed by driver ID; the other constructor
        /// leaves it null.
        /// </summary>
        private Dictionary<int, string> FAllDriversConfig;

        // Элементы формы //

        private StatusStrip StatusBar;
        private ToolStripButton AddNodesButton;
        private ToolStripButton DelNodesButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton SaveAllButton;
        private ToolStripButton ReloadButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton ExpandButton;
        private ToolStripButton CollapseButton;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSplitButton ViewButton;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton CloseButton;
        private ToolStrip ToolStrip;
        private ImageList DevIcon32List;
        private SplitContainer SplitContainer;
        public TTreeViewEx TreeView;
        private ToolStripStatusLabel StatusLabel;
        private ContextMenuStrip TreeContextMenu;
        private ToolStripMenuItem AddMenuItem;
        private ToolStripMenuItem DelMenuItem;
        private ContextMenuStrip ListContextMenu;
        private ToolStripMenuItem DelListMenuItem;
        private Label label1;
        private TabControl TabControl;
        private TabPage ParamsTabPage;
        private TabPage ConfigTabPage;
        private GroupBox ExportGroupBox;
        private Button ExportButton;
        private PictureBox ExportPictureBox;
        private GroupBox ImportGroupBox;
        private Button ImportButton;
        private PictureBox ImportPictureBox;
        private TabPage GroupTabPage;
        private TabPage ChildTabPage;
        private ToolStripMenuItem ToolStripViewTable;
        private ToolStripMenuItem ToolStripViewList;
        private ToolStripMenuItem ToolStripViewBigIcons;
        private ToolStripMenuItem ToolStripViewTile;
        private ToolStripMenuItem ToolStripShowText;
        private ToolStripSeparator toolStripSeparator5;
        private Panel GroupFilterPanel;
        private TableLayoutPanel GroupLayoutPanel;
        private ComboBox GroupFilterComboBox;
        private Label GroupFilterLabel;
        private Panel GroupSelectedPanel;
        private ListBox GroupSelectedListBox;
        private Label GroupSelectedLabel;
        private Panel GroupExistsPanel;
        private ListBox GroupAvailableListBox;
        private Label GroupExistsLabel;
        private ImageList GroupImageList;
        private Panel GroupButtonPanel;
        private Panel panel2;
        private Panel GroupButtonsPanel;
        private Button GroupDownButton;
        private Button GroupUpButton;
        private Button GroupOutButton;
        private Button GroupInButton;
        private Panel panel1;
        private ColumnHeader NameColumn;
        private ColumnHeader DevTypeColumn;
        private ColumnHeader AddressColumn;
        private TextBox ImportLabel;
        private TextBox ExportLabel;
        public ImageList WaitImageList;
        public ImageList ParamImageList;
        private TableLayoutPanel tableLayoutPanel1;
        private TPropertyGridEx PropertyGrid;
        private Button CopyParamsButton;
        private LinkLabel ImportClearLink;
        public ImageList DevIcon16List;
        public TListViewEx ChildListView;
        private IContainer components = null;

        // Конструкторы //

        /// <summary>
        /// Создает форму конфигуратора с заданным текстом конфигурации, загруженной в ядро
        /// </summary>
        /// <param name="ANewConfig">Текст конфигурации ядра по XML</param>
        public ConfigForm(string ANewConfig = "")
        {
            FNewConfig = ANewConfig;

            // Both constructors end here, so the view settings are restored the same way whichever
            // configuration source was given.
            CreateConfigForm();
        }

        /// <summary>
        /// Создает форму конфигуратора с заданными текстами конфигураций
        /// </summary>
        /// <param name="AAllDriversConfig">Список ID драйверов, для которых требуется создать форму и тексты их конфигураций в ядре по XML</param>
        public ConfigForm(Dictionary<int, string> AAllDriversConfig)
        {
            FAllDriversConfig = AAllDriversConfig;

            CreateConfigForm();
        }

        /// <summary>
        /// Общая часть конструкторов формы конфигуратора
        /// </summary>
        public void CreateConfigForm()
        {
            // Must run first, because the steps below use the list view and toolbar items that it
            // creates.
            InitializeComponent();

            // Double buffering makes the form paint off-screen first, which cuts flicker while the
            // tree and list refill.
            DoubleBuffered = true;

            var LStr = LoadConfigParam("ChildViewStyle");
            // With no saved value, the numeric value of View.Details (1) is used; saved text that
            // is not an integer makes int.Parse throw here.
            if (LStr == "") LStr = ((int)View.Details).ToString();
            ChangeChildViewStyle(int.Parse(LStr), false);

            LStr = LoadConfigParam("ShowTextOnToolbar");
            // With no saved value, the text "False" is used, which Boolean.Parse accepts; any
            // other non-boolean text throws.
            if (LStr == "") LStr = false.ToString();
            SetToolbarTextView(Boolean.Parse(LStr));
        }

        // Обработчики событий //

        /// <summary>
        /// Обработка нажатий клавиш Esc, Сtrl+S, Ctrl+Q
        /// </summary>
        protected override Boolean ProcessCmdKey(ref Message AMsg, Keys AKeyData)
        {
            // Escape acts only while a grid cell holds the focus lock; the stored value is then
            // put back through SetOldValueParam.
            if (AKeyData == Keys.Escape && FFocusLockedProperty != null)
            {// Escape
                // For key messages WParam carries the virtual-key code, so zeroing it blanks the
                // key in the message that still goes on to the focused control.
                AMsg.WParam = IntPtr.Zero;
                SetOldValueParam();
            }
            else if (AKeyData == (Keys.S | Keys.Control) && SaveAllButton.Enabled)
            {// Ctrl+S
                AMsg.WParam = IntPtr.Zero;
                SaveAllButton_Click(null, EventArgs.Empty);
            }
            else if (AKeyData == (Keys.Q | Keys.Control))
            {// Ctrl+Q
                AMsg.WParam = IntPtr.Zero;
                Close();
            }
            else
            {
                // The OR-ed flags add up to 0x2D (Insert) and 0x2E (Delete), so the first three
                // cases are Shift+Insert, Ctrl+Insert and Shift+Delete. These are the alternative
                // paste, copy and cut keys, and like Ctrl+V/C/X they are blanked whenever a grid
                // item is selected.
                switch (AKeyData)
                {
                    case Keys.Shift | Keys.Space | Keys.Back | Keys.MButton | Keys.LButton:
                    case Keys.Control | Keys.Space | Keys.Back | Keys.MButton | Keys.LButton:
                    case Keys.Shift | Keys.Space | Keys.Back | Keys.MButton | Keys.RButton:
                    case Keys.Control | Keys.V:
                    case Keys.Control | Keys.C:
                    case Keys.Control | Keys.X:
                        if (PropertyGrid.SelectedGridItem != null) AMsg.WParam = IntPtr.Zero;
                        break;
                }
            }

            // Always false, so each key, including the ones blanked above, continues to normal
            // dispatch without consulting the base implementation.
            return false;
        }

        /// <summary>
        /// Установка дерева параметров драйвера
        /// </summary>
        /// <param name="ATree">Дерево параметров драйвера</param>
        public void SetTree(TDrvsNodeData ATree)
        {
            FTree = ATree;
        }

        /// <summary>
        /// Получение дерева параметров драйвера
        /// </summary>
        /// <returns>Дерево параметров драйвера</returns>
        public TDrvsNodeData GetTree()
        {
            return FTree;
        }

        /// <summary>
        /// Выполнение запроса параметров драйвера из ядра Бастиона
        /// </summary>
        /// <param name="ACore">Ядро Бастиона</param>
        /// <param name="ADrvID">ID драйвера</param>
        public void CreateTree(Jaldevan.Bastion.Com.IBCore ACore, int ADrvID)
        {
            FCore = ACore;
            FDrvID = ADrvID;
            FTree = null;
            // The toolbar stays disabled until TreeView_AfterSelect finds a selected node after
            // loading.
            ToolStrip.Enabled = false;
            TabControl.Visible = false;

            // Чтение конфигурации драйвера из шаблона //
            XmlDocument LXMLDocument = new XmlDocument();

            try
            {
                // The search root is the parent of the assembly's own folder, searched with all
                // subfolders for a file named after the driver ID. For example, driver 15 with the
                // assembly in folder Bin under folder App searches all of App for 15.xml, and the
                // first path GetFiles returns is used.
                var LAsmFullFileName = Assembly.GetExecutingAssembly().Location;
                var LAsmFilePath = Path.GetDirectoryName(LAsmFullFileName);
                // GetDirectoryName gives null only for a root path, which is reported as a search
                // error below.
                if (LAsmFilePath != null)
                {
                    var LFiles = Directory.GetFiles(Directory.GetParent(LAsmFilePath).FullName, (ADrvID.ToString() + ".xml"), SearchOption.AllDirectories);
                    if (LFiles.Any())
                    {
                        // Malformed XML throws here and ends in the outer catch, which logs it and
                        // closes the form.
                        LXMLDocument.Load(LFiles[0]);
                        // The caption starts in its plural form and is switched to the singular
                        // form only when the core reports exactly one logic device for this
                        // driver.
                        Text = TConst.ConfigCaptionMany;

                        if (FCore != null)
                        {
                            try
                            {
                                // If the result is not that list type, the as-cast yields null and
                                // the Count access throws; this, like any failure of the query, is
                                // swallowed and leaves the plural caption.
                                var LDriverLogicDevices = FCore.DeviceManager.LogicDeviceListByDriverID(FDrvID) as TelnoLio.Bastion.IKDv2.IBUnknownList;
                                if (LDriverLogicDevices.Count == 1) Text = TConst.ConfigCaptionOne;
                            }
                            catch
                            {
                            }
                        }

                        // The template root must carry DrvClassName; without it this line throws
                        // and the outer catch reports a missing template.
                        Text += " \"" + LXMLDocument.DocumentElement.Attributes["DrvClassName"].Value + "\"";
                        // Builds a number from the assembly's Major and Minor joined by the current
                        // culture's decimal separator, so that float.Parse reads it in the same
                        // culture; for Major 3 and Minor 2 this gives 3.2, while the template's
                        // "3.5" is read as 3.5 once its dot is replaced.
                        var LVersion = float.Parse(Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString());
                        // A template without ConfiguratorVersion skips the check, and loading goes
                        // on.
                        if (LXMLDocument.DocumentElement.Attributes["ConfiguratorVersion"] != null)
                            if (float.Parse(LXMLDocument.DocumentElement.Attributes["ConfiguratorVersion"].Value.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)) > LVersion)
                            {
                                // For example, a template asking for 3.5 against a configurator at
                                // 3.2 is refused here, before any loading starts.
                                MessageBox.Show("Шаблон драйвера " + LXMLDocument.DocumentElement.Attributes["DrvClassName"].Value + " не поддерживается текущей версией конфигуратора. Для продолжения необходимо обновить конфигуратор.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // Close is followed by return, so neither the wait form nor the
                                // selection refresh runs for a refused template.
                                Close();
                                return;
                            }
                    }
                    else
                    {
                        MessageBox.Show(@"Не найден шаблон драйвера.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Close();
                        return;
                    }
                }
                else
                {
                    // Reached only when the assembly location has no directory part.
                    MessageBox.Show(@"Ошибка поиска шаблона драйвера", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                    return;
                }
            }
            catch (Exception e)
            {
                // Every exception from the search, load, caption or version steps ends here: the
                // full message is logged, a short one is shown, and the form closes.
                TLogCommonFunc.ErrorMes("Не найден шаблон конфигуратора драйвера с ID=" + FDrvID.ToString() + @": " + e.Message);
                MessageBox.Show("Не найден шаблон конфигуратора драйвера с ID=" + FDrvID.ToString(), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // ShowDialog blocks until the wait form finishes the load operation. It receives the
            // core, driver ID, parsed template and the saved value stored under
            // TConst.FocusedNodes plus the driver ID.
            new TWaitForm(this, TLongOperationID.Load, new object[] { ACore, ADrvID, LXMLDocument, LoadConfigParam(TConst.FocusedNodes + FDrvID)}).ShowDialog();
            // Called directly with null arguments, which the handler does not read, so the
            // commands and frames match whatever node is selected after loading.
            TreeView_AfterSelect(null, null);
        }

        /// <summary>
        /// Выбор отдельного узла в дереве
        /// </summary>
        public void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // While a grid cell holds the focus lock, a selection change does nothing, so commands
            // and frames stay those of the previous node.
            if (FFocusLockedProperty != null) return;

            bool LIsChildAdding = false;
            // The list delete item is disabled on every selection, even when no node is selected.
            DelListMenuItem.Enabled = false;
            if (TreeView.SelectedNode != null)
            {
                // Every tree node's Tag must be a TDeviceNodeData; any other Tag makes this cast
                // throw.
                TDeviceNodeData LDeviceNodeData = ((TDeviceNodeData)TreeView.SelectedNode.Tag);
                AddMenuItem.DropDownItems.Clear();
                if (LDeviceNodeData.AddingList.Count > 0)
                {
                    int LMaxCount = 0;
                    // The room for new children is the sum of MaxAddr over the addable classes,
                    // capped by MaxChildCount when that is positive. For example, classes with
                    // MaxAddr 8 and 4 and a cap of 10 give 10, so a node that already has 10
                    // children gets no add command.
                    for (int i = 0; i < LDeviceNodeData.AddingList.Count; i++) LMaxCount += LDeviceNodeData.AddingList[i].MaxAddr;
                    if (LDeviceNodeData.ParsedElement.MaxChildCount > 0) if (LMaxCount > LDeviceNodeData.ParsedElement.MaxChildCount) LMaxCount = LDeviceNodeData.ParsedElement.MaxChildCount;

                    // Count is the number of existing children, read the same way as the indexer
                    // used below.
                    if (LMaxCount > LDeviceNodeData.Count)
                    {
                        LIsChildAdding = true;
                        // The node's own list is shared by reference, not copied, so both refer to
                        // the same list.
                        FAddingList = LDeviceNodeData.AddingList;

                        AddMenuItem.DropDownItems.Clear();
                        // Both possible handlers are detached before one is attached, so repeated
                        // selections never stack handlers; detaching a handler that is not
                        // attached does nothing in .NET.
                        AddNodesButton.Click -= AddNodeClick;
                        AddNodesButton.Click -= AddNodesClick;
                        TreeContextMenu.Items[0].Click -= AddNodeClick;

                        if (LDeviceNodeData.AddingList.Count == 1)
                        {
                            TAddingElementFromMenu LAddingElementFromMenu = new TAddingElementFromMenu();
                            // With a single class, the limit is MaxAddr, capped by MaxChildCount
                            // when that is positive, minus all existing children. For example,
                            // MaxAddr 16 with no cap and 5 children leaves 11.
                            LAddingElementFromMenu.MaxCount = FAddingList[0].MaxAddr;
                            if (LDeviceNodeData.ParsedElement.MaxChildCount > 0) if (LDeviceNodeData.ParsedElement.MaxChildCount < LAddingElementFromMenu.MaxCount) LAddingElementFromMenu.MaxCount = LDeviceNodeData.ParsedElement.MaxChildCount;
                            LAddingElementFromMenu.MaxCount -= LDeviceNodeData.Count;
                            LAddingElementFromMenu.Node = FAddingList[0].XMLNode;

                            AddNodesButton.Click += AddNodeClick;
                            TreeContextMenu.Items[0].Click += AddNodeClick;
                            // The button and the context item share one tag instance, so both
                            // describe the same class and limit.
                            AddNodesButton.Tag = LAddingElementFromMenu;
                            TreeContextMenu.Items[0].Tag = LAddingElementFromMenu;
                        }
                        else
                        {
                            // With several classes, the button gets a separate old-style context
                            // menu, kept in its Tag below, and each class becomes one item in it.
                            ContextMenu LAddingContextMenu = new ContextMenu();

                            AddNodesButton.Click += AddNodesClick;

                            for (int i = 0; i < LDeviceNodeData.AddingList.Count; i++)
                            {
                                int LLength = 0;
                                for(int j = 0; j < LDeviceNodeData.Count; j++) if (LDeviceNodeData[j].DevType == LDeviceNodeData.AddingList[i].DevType) LLength++;
                                // Here the limit per class counts only children of that class's
                                // DevType, then is capped by the free room under MaxChildCount.
                                // For example, MaxAddr 8 with 3 children of that type, and a cap
                                // of 10 with 9 children in all, gives min(5, 1) = 1.
                                LLength = LDeviceNodeData.AddingList[i].MaxAddr - LLength;
                                if (LDeviceNodeData.ParsedElement.MaxChildCount > 0) if (LLength > LDeviceNodeData.ParsedElement.MaxChildCount - LDeviceNodeData.Count) LLength = LDeviceNodeData.ParsedElement.MaxChildCount - LDeviceNodeData.Count;
                                TAddingElementFromMenu LAddingElementFromMenu = new TAddingElementFromMenu();
                                LAddingElementFromMenu.MaxCount = LLength;
                                LAddingElementFromMenu.Node = LDeviceNodeData.AddingList[i].XMLNode;

                                string LItemName = "";
                                string[] LWords = Regex.Split(LDeviceNodeData.AddingList[i].Name, "\\s", RegexOptions.Singleline);
                                // Words that begin with '%' are left out of the menu caption, and
                                // so are the empty words that leading or doubled whitespace gives.
                                for (int j = 0; j < LWords.Length; j++)
                                    if (LWords[j] != "" && LWords[j][0] != '%') LItemName = LItemName + LWords[j] + " ";
                                // For example, a class named "Relay %d module" is captioned "Relay
                                // module"; Trim drops the trailing space left by the loop.
                                LItemName = LItemName.Trim();

                                // The same caption, tag and handler go into both the button's
                                // context menu and the Add menu drop-down, so either entry adds
                                // the same class.
                                var LCntxtMenuItem = new MenuItem();
                                LCntxtMenuItem.Text = LItemName;
                                LCntxtMenuItem.Tag = LAddingElementFromMenu;
                                LCntxtMenuItem.Click += AddNodeClickFromMenu;
                                LAddingContextMenu.MenuItems.Add(LCntxtMenuItem);

                                var LMainMenuItem = new ToolStripMenuItem();
                                LMainMenuItem.Text = LItemName;
                                LMainMenuItem.Tag = LAddingElementFromMenu;
                                LMainMenuItem.Click += AddNodeClickFromMenu;
                                AddMenuItem.DropDownItems.Add(LMainMenuItem);

                                // A class with no room left, zero or below, stays listed but
                                // disabled.
                                LCntxtMenuItem.Enabled = LLength > 0;
                                LMainMenuItem.Enabled = LCntxtMenuItem.Enabled;
                            }

                            AddNodesButton.Tag = LAddingContextMenu;
                        }
                    }
                }

                // When no room was found, the add commands are disabled, but they keep the tags
                // and handlers set by an earlier selection.
                AddNodesButton.Enabled = LIsChildAdding;
                AddMenuItem.Enabled = LIsChildAdding;

                // A node can be deleted itself only if it is not a default node and its class
                // allows adding and deleting. Otherwise a node with children enables delete only
                // when IsChildDeleting finds a removable child.
                DelNodesButton.Enabled = !LDeviceNodeData.ParsedElement.IsDefaultNode && LDeviceNodeData.ParsedElement.IsAddDel;
                if (!DelNodesButton.Enabled && LDeviceNodeData.Count > 0) DelNodesButton.Enabled = IsChildDeleting(LDeviceNodeData);
                DelMenuItem.Enabled = DelNodesButton.Enabled;

                // This undoes the toolbar disable done in CreateTree once a node is selected.
                ToolStrip.Enabled = true;

                ShowFrames();
            }
        }

        /// <summary>
        /// Отображение выбранного узла дерева и его дочерних узлов в правом фрейме и на вкладке дочерние узлы
        /// </summary>
        public void ShowChildOnRightFrame()
        {
            if (TreeView.SelectedNode != null)
            {
                // EndUpdate sits in finally, so list redrawing and the cursor are restored even
                // when reading a child's data throws.
                ChildListView.BeginUpdate();
                Cursor = Cursors.WaitCursor;

                try
                {
                    // The list is rebuilt from scratch from the selected node's direct children on
                    // each call.
                    ChildListView.Items.Clear();

                    // Вывод в правый фрейм //

                    for (int i = 0; i < TreeView.SelectedNode.Nodes.Count; i++)
                    {
                        TDeviceNodeData LDeviceNodeData = (TDeviceNodeData)TreeView.SelectedNode.Nodes[i].Tag;
                        ListViewItem LListViewItem = new ListViewItem();
                        LListViewItem.Text = LDeviceNodeData.BSubDevice.Name;
                        LListViewItem.Tag = LDeviceNodeData;
                        // Each row carries name, device type text and address in the three
                        // columns, and the child's node data in Tag; the icon index refers to the
                        // list's own image list.
                        LListViewItem.ImageIndex = LDeviceNodeData.ParsedElement.IconIndex;

                        var LSubItem = new ListViewItem.ListViewSubItem();
                        LSubItem.Text = TConst.GetDevTypeByID(LDeviceNodeData.BSubDevice.DevType);
                        LListViewItem.SubItems.Add(LSubItem);

                        LSubItem = new ListViewItem.ListViewSubItem();
                        LSubItem.Text = LDeviceNodeData.BSubDevice.Address.ToString();
                        LListViewItem.SubItems.Add(LSubItem);

                        ChildListView.Items.Add(LListViewItem);
                    }
                }
                finally
                {
                    Cursor = Cursors.Default;
                    ChildListView.EndUpdate();
                }
            }
            // Runs even when no node is selected, so the resize logic is applied on every call.
            ConfigForm_ResizeEnd(null, EventArgs.Empty);
        }

        /// <summary>
        /// Builds one property-grid entry from a parameter and its template node. The template's
        /// Type attribute, lower-cased and "string" when absent, picks which Add call is made, and
        /// unknown types add nothing. Any exception is logged, and only this parameter is left out.
        /// </summary>
        private void ShowParamInFrame(TDynamicObject AParamObject, TParam AParam, XmlNode AXMLNode, string AGroupName, TDeviceNodeData ADeviceNodeData)
        {
            string LVisibleName = AParam.VisibleName;
            // The ID parameter gets a fixed caption, and further down it is always read-only,
            // whatever the template says.
            if (AParam.ID == "ID") LVisibleName = "Уникальный идентификатор";

            string LType = "string";             // тип
            if (AXMLNode.Attributes["Type"] != null) LType = AXMLNode.Attributes["Type"].Value.ToLower();

            string LDefaultValue = "";
            if (AXMLNode.Attributes["Default"] != null) LDefaultValue = AXMLNode.Attributes["Default"].Value;
            // A bool parameter without a Default attribute defaults to "false", so bool.Parse
            // below always has text to read.
            if (LDefaultValue == "" && LType == "bool") LDefaultValue = false.ToString().ToLower();

            string LValue = AParam.Value;
            // An empty stored value falls back to the template default before the type is handled.
            if (LValue == "") LValue = LDefaultValue;

            bool LReadOnly = false;
            // Only the text "true", in any case, makes the entry read-only; any other value leaves
            // it editable.
            if (AXMLNode.Attributes["ReadOnly"] != null) LReadOnly = AXMLNode.Attributes["ReadOnly"].Value.ToLower() == "true";

            if (AParam.ID == "ID") LReadOnly = true;

            bool LIsRequired = false;
            if (AXMLNode.Attributes["IsRequired"] != null) LIsRequired = AXMLNode.Attributes["IsRequired"].Value.ToLower() == "true";

            try
            {
                switch (LType.ToLower())
                {
                    case @"string":
                        // Строка
                        if (AParam.ID == "Name" && TreeView.SelectedNode != null)
                            AParamObject.AddNameProperty(AParam.ID, LVisibleName, LValue, AGroupName, LReadOnly, ((TDeviceNodeData)TreeView.SelectedNode.Tag).GetDefaultName(), GetHintText(AXMLNode, ""));
                        else
                            AParamObject.AddProperty(AParam.ID, LVisibleName, LValue, AGroupName, LReadOnly, LDefaultValue, LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"int":
                        // Целое число
                        LValue = LValue.Trim();
                        if (LValue == "") LValue = 0.ToString();
                        if (LDefaultValue == "") LDefaultValue = 0.ToString();
                        AParamObject.AddProperty(AParam.ID, LVisibleName, LValue, AGroupName, LReadOnly, LDefaultValue, LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"float":
                        // Число с плавающей точкой
                        if (LValue == "") LValue = 0.ToString();
                        if (LDefaultValue == "") LDefaultValue = 0.ToString();
                        // Values are read with either a comma or a dot as the decimal separator and
                        // printed again in the current culture; text that cannot be parsed throws
                        // and is logged by the catch below, which leaves the parameter out of the
                        // grid.
                        AParamObject.AddProperty(AParam.ID, LVisibleName, float.Parse(LValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture).ToString(), AGroupName, LReadOnly, float.Parse(LDefaultValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture).ToString(), LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"bool":
                        // CheckBox
                        LValue = LValue.Trim().ToLower();
                        AParamObject.AddProperty(AParam.ID, LVisibleName, bool.Parse(LValue), AGroupName, LReadOnly, LDefaultValue.ToLower(), LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"list":
                        // Выпадающий список
                        int LSelectedIndex = -1;
                        int LDefaultItemIndex = 0;

                        List<string> LList = new List<string>();

                        for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
                        {
                            // Only children named "listitem", in any case, that carry a Value
                            // attribute become items.
                            if (AXMLNode.ChildNodes[i].Name.ToLower() == "listitem")
                                if (AXMLNode.ChildNodes[i].Attributes != null)
                                    if (AXMLNode.ChildNodes[i].Attributes["Value"] != null)
                                    {
                                        LList.Add(AXMLNode.ChildNodes[i].Attributes["Value"].Value);
                                        // LSelectedIndex and LDefaultItemIndex are LList
                                        // positions, so nodes other than list items placed before
                                        // an item do not move them.
                                        if (AXMLNode.ChildNodes[i].Attributes["Value"].Value == LValue) LSelectedIndex = LList.Count - 1;
                                        if (AXMLNode.ChildNodes[i].Attributes["IsDefault"] != null)
                                            if (Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsDefault"].Value))
                                                if (LDefaultItemIndex == 0) LDefaultItemIndex = LList.Count - 1;
                                    }
                        }
                        // For example, with items A, B and C, the value "X" and IsDefault on B,
                        // the selection becomes 1.
                        if (LSelectedIndex == -1) LSelectedIndex = LDefaultItemIndex;
                        if (LSelectedIndex > LList.Count || LSelectedIndex == -1)
                            LSelectedIndex = 0;

                        if (LDefaultItemIndex > LList.Count || LSelectedIndex == -1)
                            LDefaultValue = LList[LSelectedIndex];
                        else
                            LDefaultValue = LList[LDefaultItemIndex];
                        // A template list with no items produces no grid entry.
                        if (LList.Count > 0)
                            AParamObject.AddListProperty(AParam.ID, LVisibleName, LList, AGroupName, LReadOnly, LDefaultValue, GetHintText(AXMLNode, ""), LSelectedIndex);
                        break;

                    case @"devicelist":
                        // Список устройств
                        if (TreeView.SelectedNode != null)
                        {
                            List<TDeviceNodeData> LNodesList = new List<TDeviceNodeData>();

                            // Position 0 is a blank node, chosen when the stored value is 0 or not
                            // a number.
                            LNodesList.Add(new TDeviceNodeData());

                            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
                            {
                                // Only "devicelistitem" children with a positive NodeTypeID are
                                // used; a NodeTypeID that is not a number throws.
                                if (AXMLNode.ChildNodes[i].Name.ToLower() == "devicelistitem" && AXMLNode.ChildNodes[i].Attributes != null && AXMLNode.ChildNodes[i].Attributes["NodeTypeID"] != null && int.Parse(AXMLNode.ChildNodes[i].Attributes["NodeTypeID"].Value) > 0)
                                {
                                    var LTempNodeData = (TreeView.SelectedNode.Tag as TDeviceNodeData);
                                    // SearchLevels sets the scope of the search. CurrentLevel
                                    // covers only the parent's direct children, and
                                    // CurrentLevelAndChilds covers the parent's whole subtree.
                                    // AllDriver covers the whole driver tree, and an absent or
                                    // other value searches the selected node's own subtree.
                                    bool LIsSearchRecurse = true;
                                    if (AXMLNode.ChildNodes[i].Attributes["SearchLevels"] != null)
                                    {
                                        switch (AXMLNode.ChildNodes[i].Attributes["SearchLevels"].Value)
                                        {
                                            case "CurrentLevel":
                                                if (LTempNodeData.Parent != null)
                                                    LTempNodeData = LTempNodeData.Parent;
                                                LIsSearchRecurse = false;
                                                break;
                                            case "CurrentLevelAndChilds":
                                                if (LTempNodeData.Parent != null)
                                                    LTempNodeData = LTempNodeData.Parent;
                                                break;
                                            case "AllDriver":
                                                LTempNodeData = (TreeView.SelectedNode.Tag as TDeviceNodeData).Driver;
                                                break;
                                        }
                                    }

                                    // Each matching template item appends its matches in turn, and
                                    // the selected node itself is never added.
                                    RecurseFindNodesByNodeTypeID(TreeView.SelectedNode.Tag as TDeviceNodeData, LTempNodeData, int.Parse(AXMLNode.ChildNodes[i].Attributes["NodeTypeID"].Value), ref LNodesList, LIsSearchRecurse);
                                }
                            }

                            LSelectedIndex = -1;
                            int LCurrentDN;
                            // TryParse leaves 0 when the text is not a number, so such a value
                            // selects the blank entry. For example, "17" matching a node with SDN
                            // 17 at position 2 selects 2.
                            int.TryParse(LValue, out LCurrentDN);
                            if (LCurrentDN == 0)
                                LSelectedIndex = 0;
                            else
                                for (int i = 0; i < LNodesList.Count; i++) if (LNodesList[i].BSubDevice != null && LNodesList[i].BSubDevice.SDN == LCurrentDN)
                                    {
                                        LSelectedIndex = i;
                                        break;
                                    }

                            if (LSelectedIndex > LNodesList.Count || LSelectedIndex == -1)
                                LSelectedIndex = 0;
                            // The blank entry supplies its Name as the default text, and a real
                            // device supplies its SDN.
                            if (LNodesList[LSelectedIndex].BSubDevice == null)
                                LDefaultValue = LNodesList[LSelectedIndex].Name;
                            else
                                LDefaultValue = LNodesList[LSelectedIndex].BSubDevice.SDN.ToString();

                            AParamObject.AddDevListProperty(AParam.ID, LVisibleName, LNodesList, AGroupName, LReadOnly, LDefaultValue, GetHintText(AXMLNode, ""), LSelectedIndex);
                        }
                        break;

                    case @"filepath":
                        // File path, folder path and password entries take the raw stored value,
                        // not the default-filled one; the template default is passed separately.
                        AParamObject.AddFilePathProperty(AParam.ID, LVisibleName, AParam.Value, AGroupName, LReadOnly, LDefaultValue, LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"dirpath":
                        AParamObject.AddDirPathProperty(AParam.ID, LVisibleName, AParam.Value, AGroupName, LReadOnly, LDefaultValue, LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"pass":
                        AParamObject.AddPassProperty(AParam.ID, LVisibleName, AParam.Value, AGroupName, LReadOnly, LDefaultValue, LIsRequired, GetHintText(AXMLNode, ""));
                        break;

                    case @"calc":
                        // Формулы, например    {Context.ControlNode}.1            - получение параметра
                        //                      {Context.InputChannel}.2           - запись параметра
                        //                      {Context.ControlNode}.Parent.1     - получение параметра от родительского узла
                        //                      {Context.ControlNode}.Parent.Parent.1 и т.п.
                        //                      {Context.ControlNode}.Child.1     - получение параметра от дочернего узла
                        //                      {Context.ControlNode}.Child.Child.1 и т.п.
                        var LText = TConst.GetBranchStringForCalc(LDefaultValue, ADeviceNodeData);
                        AParamObject.AddCalcProperty(AParam.ID, LVisibleName, LText, AGroupName, LReadOnly, ADeviceNodeData.Addr.ToString(), LIsRequired, GetHintText(AXMLNode, ""));
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so the method returns normally and the remaining
                // parameters are still shown.
                TLogCommonFunc.ErrorMes("Ошибка отображения параметра " + AParam.ID + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the direct children of AParentNode whose positive NodeTypeID equals ANodeTypeID,
        /// except ADeviceNode itself. With recursion, it then descends into every child, matched or
        /// not. Matches on one level are added before those found deeper under each child.
        /// </summary>
        private void RecurseFindNodesByNodeTypeID(TDeviceNodeData ADeviceNode, TDeviceNodeData AParentNode, int ANodeTypeID, ref List<TDeviceNodeData> ANodeList, bool AIsNeedRecurse)
        {
            for (int i = 0; i < AParentNode.Count; i++) if (AParentNode[i].ParsedElement.NodeTypeID > 0 && AParentNode[i].ParsedElement.NodeTypeID == ANodeTypeID && AParentNode[i] != ADeviceNode)
                    ANodeList.Add(AParentNode[i]);
            if (AIsNeedRecurse)
            {
                for (int i = 0; i < AParentNode.Count; i++) RecurseFindNodesByNodeTypeID(ADeviceNode, AParentNode[i], ANodeTypeID, ref ANodeList, true);
            }
        }

        private void HidePage(TabPage ATabPage)
        {
            // Removing a page keeps the TabPage object, so ShowPage can insert the same page again
            // later.
            if (TabControl.TabPages.Contains(ATabPage)) TabControl.TabPages.Remove(ATabPage);
        }

        private void ShowPage(TabPage ATabPage)
        {
            // Pages keep the fixed order Params, Config, Group, Child, and each goes to its slot
            // clipped to the current tab count. For example, with only Params shown, Group goes to
            // position 1; a page with any other name goes to position 0.
            var LInsertPosition = 0;
            switch (ATabPage.Name)
            {
                case @"ParamsTabPage":
                    LInsertPosition = 0;
                    break;
                case @"ConfigTabPage":
                    LInsertPosition = TabControl.TabCount > 0 ? 1 : TabControl.TabCount;
                    break;
                case @"GroupTabPage":
                    LInsertPosition = TabControl.TabCount > 1 ? 2 : TabControl.TabCount;
                    break;
                case @"ChildTabPage":
                    LInsertPosition = TabControl.TabCount > 2 ? 3 : TabControl.TabCount;
                    break;
            }

            // A page already shown is not moved, and an empty control gets the page through Add.
            if (!TabControl.TabPages.Contains(ATabPage))
                if (TabControl.TabPages.Count == 0)
                    TabControl.TabPages.Add(ATabPage);
                else
                    TabControl.TabPages.Insert(LInsertPosition, ATabPage);
            // The tab-change handler runs even when the page was already present, so the shown
            // content is refreshed on each call.
            TabControl_SelectedIndexChanged(null, EventArgs.Empty);
        }

    }
}
