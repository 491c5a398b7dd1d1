using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DriverConfig
{
    public sealed partial class ConfigForm
    {
        /// <summary>
        /// Создание элементов формы. Пиктограммы - пустые заготовки.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            StatusBar = new StatusStrip();
            StatusLabel = new ToolStripStatusLabel();
            ToolStrip = new ToolStrip();
            AddNodesButton = new ToolStripButton();
            DelNodesButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            SaveAllButton = new ToolStripButton();
            ReloadButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            ExpandButton = new ToolStripButton();
            CollapseButton = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            ViewButton = new ToolStripSplitButton();
            ToolStripViewBigIcons = new ToolStripMenuItem();
            ToolStripViewList = new ToolStripMenuItem();
            ToolStripViewTable = new ToolStripMenuItem();
            ToolStripViewTile = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            ToolStripShowText = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            CloseButton = new ToolStripButton();
            DevIcon16List = new ImageList(components);
            DevIcon32List = new ImageList(components);
            GroupImageList = new ImageList(components);
            WaitImageList = new ImageList(components);
            ParamImageList = new ImageList(components);
            SplitContainer = new SplitContainer();
            TreeView = new TTreeViewEx();
            TreeContextMenu = new ContextMenuStrip(components);
            AddMenuItem = new ToolStripMenuItem();
            DelMenuItem = new ToolStripMenuItem();
            ListContextMenu = new ContextMenuStrip(components);
            DelListMenuItem = new ToolStripMenuItem();
            label1 = new Label();
            TabControl = new TabControl();
            ParamsTabPage = new TabPage();
            tableLayoutPanel1 = new TableLayoutPanel();
            PropertyGrid = new TPropertyGridEx();
            CopyParamsButton = new Button();
            ConfigTabPage = new TabPage();
            ExportGroupBox = new GroupBox();
            ExportPictureBox = new PictureBox();
            ExportLabel = new TextBox();
            ExportButton = new Button();
            ImportGroupBox = new GroupBox();
            ImportPictureBox = new PictureBox();
            ImportLabel = new TextBox();
            ImportButton = new Button();
            ImportClearLink = new LinkLabel();
            GroupTabPage = new TabPage();
            GroupLayoutPanel = new TableLayoutPanel();
            GroupFilterPanel = new Panel();
            GroupFilterLabel = new Label();
            GroupFilterComboBox = new ComboBox();
            GroupSelectedPanel = new Panel();
            GroupSelectedListBox = new ListBox();
            GroupSelectedLabel = new Label();
            GroupButtonPanel = new Panel();
            panel2 = new Panel();
            GroupButtonsPanel = new Panel();
            GroupUpButton = new Button();
            GroupDownButton = new Button();
            GroupInButton = new Button();
            GroupOutButton = new Button();
            panel1 = new Panel();
            GroupExistsPanel = new Panel();
            GroupAvailableListBox = new ListBox();
            GroupExistsLabel = new Label();
            ChildTabPage = new TabPage();
            ChildListView = new TListViewEx();
            NameColumn = new ColumnHeader();
            DevTypeColumn = new ColumnHeader();
            AddressColumn = new ColumnHeader();
            SuspendLayout();
            // 
            // Пиктограммы
            // 
            AddBlankImages(DevIcon16List, 16, 49);
            AddBlankImages(DevIcon32List, 32, 49);
            AddBlankImages(GroupImageList, 16, 2);
            AddBlankImages(WaitImageList, 16, 2);
            AddBlankImages(ParamImageList, 16, 2);
            // 
            // StatusBar
            // 
            StatusBar.Items.Add(StatusLabel);
            StatusBar.Name = "StatusBar";
            StatusLabel.Name = "StatusLabel";
            // 
            // ToolStrip
            // 
            ToolStrip.Name = "ToolStrip";
            ToolStrip.ImageList = DevIcon16List;
            ToolStrip.Items.AddRange(new ToolStripItem[] { AddNodesButton, DelNodesButton, toolStripSeparator1, SaveAllButton, ReloadButton,
                toolStripSeparator2, ExpandButton, CollapseButton, toolStripSeparator3, ViewButton, toolStripSeparator4, CloseButton });
            SetToolButton(AddNodesButton, "AddNodesButton", "Добавить", "Добавить устройства");
            SetToolButton(DelNodesButton, "DelNodesButton", "Удалить", "Удалить устройство");
            DelNodesButton.Click += DelNodesButton_Click;
            SetToolButton(SaveAllButton, "SaveAllButton", "Сохранить", "Сохранить изменения (Ctrl+S)");
            SaveAllButton.Enabled = false;
            SaveAllButton.Click += SaveAllButton_Click;
            SetToolButton(ReloadButton, "ReloadButton", "Отменить", "Отменить все изменения");
            ReloadButton.Enabled = false;
            ReloadButton.Click += ReloadButton_Click;
            SetToolButton(ExpandButton, "ExpandButton", "Развернуть", "Развернуть узел");
            ExpandButton.Click += ExpandButton_Click;
            SetToolButton(CollapseButton, "CollapseButton", "Свернуть", "Свернуть узел");
            CollapseButton.Click += CollapseButton_Click;
            SetToolButton(ViewButton, "ViewButton", "Вид", "Вид списка дочерних устройств");
            ViewButton.ButtonClick += ViewButton_ButtonClick;
            ViewButton.DropDownItems.AddRange(new ToolStripItem[] { ToolStripViewBigIcons, ToolStripViewList, ToolStripViewTable, ToolStripViewTile,
                toolStripSeparator5, ToolStripShowText });
            SetViewMenuItem(ToolStripViewBigIcons, "ToolStripViewBigIcons", "Крупные значки", 1);
            SetViewMenuItem(ToolStripViewList, "ToolStripViewList", "Список", 2);
            SetViewMenuItem(ToolStripViewTable, "ToolStripViewTable", "Таблица", 3);
            SetViewMenuItem(ToolStripViewTile, "ToolStripViewTile", "Плитка", 4);
            ToolStripShowText.Name = "ToolStripShowText";
            ToolStripShowText.Text = "Подписи кнопок";
            ToolStripShowText.CheckOnClick = true;
            ToolStripShowText.Click += ToolStripMenuItem_Click;
            SetToolButton(CloseButton, "CloseButton", "Закрыть", "Закрыть конфигуратор (Ctrl+Q)");
            CloseButton.Alignment = ToolStripItemAlignment.Right;
            CloseButton.Click += CloseButton_Click;
            // 
            // TreeContextMenu, ListContextMenu
            // 
            TreeContextMenu.Name = "TreeContextMenu";
            TreeContextMenu.Items.AddRange(new ToolStripItem[] { AddMenuItem, DelMenuItem });
            AddMenuItem.Name = "AddMenuItem";
            AddMenuItem.Text = "Добавить";
            DelMenuItem.Name = "DelMenuItem";
            DelMenuItem.Text = "Удалить";
            DelMenuItem.Click += DelNodesButton_Click;
            ListContextMenu.Name = "ListContextMenu";
            ListContextMenu.Items.Add(DelListMenuItem);
            ListContextMenu.Opening += ListContextMenu_Opening;
            DelListMenuItem.Name = "DelListMenuItem";
            DelListMenuItem.Text = "Удалить";
            DelListMenuItem.Click += DelListMenuItem_Click;
            // 
            // SplitContainer
            // 
            SplitContainer.Name = "SplitContainer";
            SplitContainer.Dock = DockStyle.Fill;
            SplitContainer.Panel1.Controls.Add(TreeView);
            SplitContainer.Panel1.Controls.Add(label1);
            SplitContainer.Panel2.Controls.Add(TabControl);
            SplitContainer.Size = new Size(900, 530);
            SplitContainer.SplitterDistance = 300;
            label1.Name = "label1";
            label1.Text = "Устройства";
            label1.Dock = DockStyle.Top;
            label1.Height = 20;
            TreeView.Name = "TreeView";
            TreeView.Dock = DockStyle.Fill;
            TreeView.HideSelection = false;
            TreeView.ImageList = DevIcon16List;
            TreeView.AfterSelect += TreeView_AfterSelect;
            TreeView.BeforeSelect += TreeView_BeforeSelect;
            TreeView.KeyDown += TreeView_KeyDown;
            TreeView.NodeMouseClick += TreeView_NodeMouseClick;
            TreeView.NodeMouseHover += TreeView_NodeMouseHover;
            TreeView.MouseLeave += HideHint;
            // 
            // TabControl
            // 
            TabControl.Name = "TabControl";
            TabControl.Dock = DockStyle.Fill;
            TabControl.TabPages.AddRange(new[] { ParamsTabPage, ConfigTabPage, GroupTabPage, ChildTabPage });
            TabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            ParamsTabPage.Name = "ParamsTabPage";
            ParamsTabPage.Text = "Параметры";
            ConfigTabPage.Name = "ConfigTabPage";
            ConfigTabPage.Text = "Конфигурация";
            GroupTabPage.Name = "GroupTabPage";
            GroupTabPage.Text = "Группа";
            ChildTabPage.Name = "ChildTabPage";
            ChildTabPage.Text = "Дочерние устройства";
            // 
            // ParamsTabPage
            // 
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel1.Controls.Add(PropertyGrid, 0, 0);
            tableLayoutPanel1.Controls.Add(CopyParamsButton, 0, 1);
            ParamsTabPage.Controls.Add(tableLayoutPanel1);
            PropertyGrid.Name = "PropertyGrid";
            PropertyGrid.Dock = DockStyle.Fill;
            PropertyGrid.ToolbarVisible = false;
            PropertyGrid.PropertyValueChanged += PropertyGrid_PropertyValueChanged;
            PropertyGrid.SelectedGridItemChanged += PropertyGrid_SelectedGridItemChanged;
            CopyParamsButton.Name = "CopyParamsButton";
            CopyParamsButton.Text = "Копировать параметры...";
            CopyParamsButton.AutoSize = true;
            CopyParamsButton.Click += CopyParamsButton_Click;
            // 
            // ConfigTabPage
            // 
            SetConfigGroupBox(ExportGroupBox, "ExportGroupBox", "Экспорт конфигурации", ExportPictureBox, ExportLabel, ExportButton, "Экспорт...", 10);
            ExportButton.Click += ExportButton_Click;
            SetConfigGroupBox(ImportGroupBox, "ImportGroupBox", "Импорт конфигурации", ImportPictureBox, ImportLabel, ImportButton, "Импорт...", 130);
            ImportButton.Click += ImportButton_Click;
            ImportClearLink.Name = "ImportClearLink";
            ImportClearLink.Text = "Очистить конфигурацию";
            ImportClearLink.AutoSize = true;
            ImportClearLink.Location = new Point(150, 80);
            ImportClearLink.LinkClicked += ImportClearLink_LinkClicked;
            ImportGroupBox.Controls.Add(ImportClearLink);
            ConfigTabPage.Controls.Add(ExportGroupBox);
            ConfigTabPage.Controls.Add(ImportGroupBox);
            // 
            // GroupTabPage
            // 
            GroupFilterPanel.Name = "GroupFilterPanel";
            GroupFilterPanel.Dock = DockStyle.Top;
            GroupFilterPanel.Height = 30;
            GroupFilterPanel.Controls.Add(GroupFilterComboBox);
            GroupFilterPanel.Controls.Add(GroupFilterLabel);
            GroupFilterLabel.Name = "GroupFilterLabel";
            GroupFilterLabel.Text = "Фильтр:";
            GroupFilterLabel.Location = new Point(3, 7);
            GroupFilterLabel.AutoSize = true;
            GroupFilterComboBox.Name = "GroupFilterComboBox";
            GroupFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            GroupFilterComboBox.DisplayMember = "Name";
            GroupFilterComboBox.Location = new Point(60, 4);
            GroupFilterComboBox.Width = 300;
            GroupFilterComboBox.SelectedValueChanged += GroupFilterComboBox_SelectedValueChanged;
            GroupLayoutPanel.Name = "GroupLayoutPanel";
            GroupLayoutPanel.Dock = DockStyle.Fill;
            GroupLayoutPanel.ColumnCount = 3;
            GroupLayoutPanel.RowCount = 1;
            GroupLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            GroupLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            GroupLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            GroupLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            GroupLayoutPanel.Controls.Add(GroupSelectedPanel, 0, 0);
            GroupLayoutPanel.Controls.Add(GroupButtonPanel, 1, 0);
            GroupLayoutPanel.Controls.Add(GroupExistsPanel, 2, 0);
            SetGroupListPanel(GroupSelectedPanel, "GroupSelectedPanel", GroupSelectedListBox, "GroupSelectedListBox", GroupSelectedLabel, "GroupSelectedLabel", "Устройства в группе:");
            GroupSelectedListBox.KeyDown += GroupSelectedListBox_KeyDown;
            SetGroupListPanel(GroupExistsPanel, "GroupExistsPanel", GroupAvailableListBox, "GroupAvailableListBox", GroupExistsLabel, "GroupExistsLabel", "Доступные устройства:");
            GroupButtonPanel.Name = "GroupButtonPanel";
            GroupButtonPanel.Dock = DockStyle.Fill;
            GroupButtonPanel.Controls.Add(GroupButtonsPanel);
            GroupButtonPanel.Controls.Add(panel1);
            GroupButtonPanel.Controls.Add(panel2);
            panel1.Name = "panel1";
            panel1.Dock = DockStyle.Top;
            panel1.Height = 3;
            panel2.Name = "panel2";
            panel2.Dock = DockStyle.Bottom;
            panel2.Height = 3;
            GroupButtonsPanel.Name = "GroupButtonsPanel";
            GroupButtonsPanel.Location = new Point(3, 139);
            GroupButtonsPanel.Size = new Size(100, 136);
            GroupButtonsPanel.Controls.AddRange(new Control[] { GroupUpButton, GroupDownButton, GroupInButton, GroupOutButton });
            SetGroupButton(GroupUpButton, "GroupUpButton", "Вверх", 3);
            GroupUpButton.Click += GroupUpButton_Click;
            SetGroupButton(GroupDownButton, "GroupDownButton", "Вниз", 37);
            GroupDownButton.Click += GroupDownButton_Click;
            SetGroupButton(GroupInButton, "GroupInButton", "<< Добавить", 70);
            GroupInButton.Click += GroupInButton_Click;
            SetGroupButton(GroupOutButton, "GroupOutButton", "Убрать >>", 104);
            GroupOutButton.Click += GroupOutButton_Click;
            GroupTabPage.Controls.Add(GroupLayoutPanel);
            GroupTabPage.Controls.Add(GroupFilterPanel);
            // 
            // ChildTabPage
            // 
            ChildListView.Name = "ChildListView";
            ChildListView.Dock = DockStyle.Fill;
            ChildListView.Columns.AddRange(new[] { NameColumn, DevTypeColumn, AddressColumn });
            ChildListView.LargeImageList = DevIcon32List;
            ChildListView.SmallImageList = DevIcon16List;
            ChildListView.FullRowSelect = true;
            ChildListView.HideSelection = false;
            ChildListView.ContextMenuStrip = ListContextMenu;
            ChildListView.DoubleClick += ChildListView_DoubleClick;
            ChildListView.KeyDown += ChildListView_KeyDown;
            NameColumn.Text = "Название";
            DevTypeColumn.Text = "Тип";
            AddressColumn.Text = "Адрес";
            ChildTabPage.Controls.Add(ChildListView);
            // 
            // ConfigForm
            // 
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Controls.Add(SplitContainer);
            Controls.Add(ToolStrip);
            Controls.Add(StatusBar);
            MinimumSize = new Size(600, 400);
            Name = "ConfigForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Конфигуратор драйверов";
            FormClosing += ConfigForm_FormClosing;
            FormClosed += ConfigForm_FormClosed;
            Load += ConfigForm_Load;
            ResizeEnd += ConfigForm_ResizeEnd;
            ResumeLayout(false);
            PerformLayout();
        }

        private static void AddBlankImages(ImageList AImageList, int ASize, int ACount)
        {
            AImageList.ColorDepth = ColorDepth.Depth32Bit;
            AImageList.ImageSize = new Size(ASize, ASize);
            for (int i = 0; i < ACount; i++)
                AImageList.Images.Add(new Bitmap(ASize, ASize));
        }

        private void SetToolButton(ToolStripItem AButton, string AName, string AText, string AHint)
        {
            AButton.Name = AName;
            AButton.Text = AText;
            AButton.ToolTipText = AHint;
            AButton.ImageIndex = 0;
            AButton.MouseEnter += ToolStrip_ShowHint;
            AButton.MouseLeave += HideHint;
        }

        private void SetViewMenuItem(ToolStripMenuItem AItem, string AName, string AText, int AViewStyleNo)
        {
            AItem.Name = AName;
            AItem.Text = AText;
            AItem.Tag = AViewStyleNo;
            AItem.Click += ToolStripMenuItem_Click;
        }

        private static void SetConfigGroupBox(GroupBox AGroupBox, string AName, string AText, PictureBox APicture, TextBox ALabel, Button AButton, string AButtonText, int ATop)
        {
            string LPrefix = AName.Replace("GroupBox", "");
            AGroupBox.Name = AName;
            APicture.Name = LPrefix + "PictureBox";
            ALabel.Name = LPrefix + "Label";
            AButton.Name = LPrefix + "Button";
            AGroupBox.Text = AText;
            AGroupBox.Location = new Point(10, ATop);
            AGroupBox.Size = new Size(520, 110);
            AGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            APicture.Location = new Point(10, 25);
            APicture.Size = new Size(32, 32);
            ALabel.Location = new Point(50, 22);
            ALabel.Size = new Size(460, 45);
            ALabel.Multiline = true;
            ALabel.ReadOnly = true;
            ALabel.BorderStyle = BorderStyle.None;
            ALabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            AButton.Text = AButtonText;
            AButton.Location = new Point(50, 75);
            AButton.Size = new Size(90, 25);
            AGroupBox.Controls.AddRange(new Control[] { APicture, ALabel, AButton });
        }

        private void SetGroupListPanel(Panel APanel, string APanelName, ListBox AListBox, string AListName, Label ALabel, string ALabelName, string AText)
        {
            APanel.Name = APanelName;
            APanel.Dock = DockStyle.Fill;
            APanel.Controls.Add(AListBox);
            APanel.Controls.Add(ALabel);
            ALabel.Name = ALabelName;
            ALabel.Text = AText;
            ALabel.Dock = DockStyle.Top;
            AListBox.Name = AListName;
            AListBox.Dock = DockStyle.Fill;
            AListBox.DisplayMember = "Name";
            AListBox.IntegralHeight = false;
            AListBox.SelectionMode = SelectionMode.MultiExtended;
            AListBox.SelectedIndexChanged += GroupAnyListBox_SelectedIndexChanged;
        }

        private static void SetGroupButton(Button AButton, string AName, string AText, int ATop)
        {
            AButton.Name = AName;
            AButton.Text = AText;
            AButton.Location = new Point(0, ATop);
            AButton.Size = new Size(100, 28);
        }
    }
}
