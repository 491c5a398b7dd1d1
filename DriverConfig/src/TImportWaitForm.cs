/*
 * Runs an import into, or an export from, the device subtree selected in the configurator, as a
 * modal wait dialog with three stage labels, a progress bar and a cancel button. RunImportExport
 * shows the dialog, and the Shown handler does all the work, optionally passing data through an
 * extension library that implements IExtConfig. Import compares the XML with the existing devices,
 * asks for confirmation in ImportChangeForm and applies the result through
 * ConfigForm.LoadTreeFromFile. FullSystemImport repeats that comparison for several root devices
 * without showing this form. FCanClose and FCancelTokenSource link the work to FormClosing, so
 * closing during a run becomes a cancellation request.
 */
using BastionCommonConst;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;

namespace DriverConfig
{
    public class TImportWaitForm : Form
    {
        /// <summary>
        /// The configurator whose tree, image lists and load and save methods this form drives.
        /// Both branches of the Shown handler cast TreeView.SelectedNode.Tag, so a node must be
        /// selected before the dialog is shown.
        /// </summary>
        private readonly ConfigForm FMainForm;
        /// <summary>
        /// Path of the extension library. An empty string means no conversion: imported text is
        /// parsed as is, and exported XML is written as is.
        /// </summary>
        private readonly String FDllPath;
        /// <summary>
        /// For import, this holds the configuration text, or the input handed to the library. For
        /// export, it is the file path that XElement.Save writes to.
        /// </summary>
        private readonly String FData;
        /// <summary>
        /// Created anew on each Shown run. It is cancelled from FormClosing and passed to the
        /// library and to the ConfigForm load and save methods.
        /// </summary>
        private CancellationTokenSource FCancelTokenSource;
        private readonly TCallbackObject FCallbackObject;
        /// <summary>
        /// False while work is running. Each path sets it to true just before it assigns
        /// DialogResult, so the closing handler does not stop the dialog with its abort question.
        /// </summary>
        private Boolean FCanClose;
        private readonly Boolean FIsImport;
        /// <summary>
        /// Returned by RunImportExport. For import it is the second item returned by
        /// LoadTreeFromFile; for export it is true only when the file was saved.
        /// </summary>
        private Boolean FIsAnyChanged;
        /// <summary>
        /// When true, devices missing from the imported XML are gathered by CollectDeletes and
        /// offered for deletion.
        /// </summary>
        private readonly Boolean FIsDeleteMissed;
        /// <summary>
        /// Passed through to LoadTreeFromFile as its last argument.
        /// </summary>
        private Boolean FIsLoadConfigOnStart;
        /// <summary>
        /// Used only by FullSystemImport. Each key is compared with BSubDevice.SDN of a root tree
        /// node, and each value is that device's XML configuration text.
        /// </summary>
        private readonly Dictionary<Int32, String> FAllDriversConfig;
        private Label Label1;
        private Button AllCancelButton;
        private Label Label2;
        public ProgressBar ProgressBar;
        private PictureBox Image1;
        private PictureBox Image2;
        private PictureBox Image3;
        private Label Label3;
        private IContainer components = null;



        /// <summary>
        /// Only stores its arguments; nothing runs until RunImportExport or FullSystemImport is
        /// called. The single callback object is shared by the library calls and by the ConfigForm
        /// load and save calls.
        /// </summary>
        public TImportWaitForm(ConfigForm AMainForm, String ADllPath, String AData, Dictionary<Int32, String> AAllDriversConfig, Boolean AIsImport, Boolean AIsDeleteMissed)
        {
            InitializeComponent();
            FIsImport = AIsImport;
            FIsDeleteMissed = AIsDeleteMissed;
            FMainForm = AMainForm;
            FDllPath = ADllPath;
            FData = AData;
            FAllDriversConfig = AAllDriversConfig;
            FCallbackObject = new TCallbackObject(FMainForm);
        }

        /// <summary>
        /// Blocks in ShowDialog. All work runs from the Shown handler, which closes the form when
        /// it is done, through DialogResult: Mono ignores Close() while the configurator is the
        /// active window.
        /// </summary>
        public Boolean RunImportExport(Boolean AIsLoadConfigOnStart = false)
        {
            // Reset so that a reused instance does not report the outcome of an earlier run.
            FIsAnyChanged = false;
            FIsLoadConfigOnStart = AIsLoadConfigOnStart;
            // Returns once the Shown handler sets DialogResult.
            ShowDialog();
            return FIsAnyChanged;
        }

        /// <summary>
        /// The handler is async void, so each await returns control to the message loop; the dialog
        /// keeps repainting and Cancel can be pressed while the library or ConfigForm works. Result
        /// carries success from one stage to the next. Each stage runs only if the one before it
        /// left Result true.
        /// </summary>
        private async void TImportWaitForm_Shown(Object sender, EventArgs e)
        {
            Boolean Result = false;
            Label1.Font = new Font(Label1.Font, FontStyle.Bold);
            // WaitImageList image 1 marks the stage in progress and image 0 a finished stage. The
            // bold label also marks the current stage.
            Image1.Image = FMainForm.WaitImageList.Images[1];
            Label2.Font = new Font(Label2.Font, FontStyle.Regular);
            Image2.Image = null;
            Label3.Font = new Font(Label2.Font, FontStyle.Regular);
            Image3.Image = null;
            ProgressBar.Value = 0;

            // A new source is made for each run, so a cancellation from an earlier run does not
            // carry over.
            FCancelTokenSource = new CancellationTokenSource();
            if (FIsImport)
            {
                Text = "Импорт данных из файла";
                Label1.Text = "Разбор данных из файла конфигурации";
                Label2.Text = "Анализ изменений";
                Label3.Text = "Загрузка данных в конфигуратор";
                String ParsedTree = "";
                // Without a library, FData is taken to be the XML itself.
                if (FDllPath != "")
                {
                    try
                    {
                        // Picks the first type in the loaded assembly that implements IExtConfig,
                        // then creates it through its parameterless constructor.
                        Boolean f(Type t) => t.GetInterfaces().Contains(typeof(IExtConfig));
                        Type FuncType = Assembly.LoadFrom(FDllPath).GetTypes().FirstOrDefault(f);
                        if (FuncType == null) throw new Exception("Ошибка загрузки DLL: не получен тип");
                        IExtConfig Obj = (IExtConfig)Activator.CreateInstance(FuncType);
                        if (Obj == null) throw new Exception("Ошибка загрузки DLL: не создан инстанс");
                        // The library turns FData into XML text. Item1 reports success; Item2
                        // holds either the XML or an error message that is shown to the user.
                        Tuple<Boolean, String> ResultFromDLL = await Obj.ConfigImport(FData, FCallbackObject, FCancelTokenSource.Token);
                        if (ResultFromDLL == null) throw new Exception("ConfigImport во внешней DLL вернул null");
                        // After a cancellation, Result stays false and no message is shown, so the
                        // later stages are skipped and the dialog closes.
                        if (!FCancelTokenSource.IsCancellationRequested)
                        {
                            if (ResultFromDLL.Item1)
                            {
                                Result = true;
                                ParsedTree = ResultFromDLL.Item2;
                            }
                            else
                            {
                                MessageBox.Show(ResultFromDLL.Item2, FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception here, including the null checks above, is reported with
                        // the library's file name. Result stays false, so the analysis and loading
                        // stages are skipped.
                        MessageBox.Show(@"Ошибка в библиотеке расширения конфигуратора """ + Path.GetFileName(FDllPath) + @"""" + Environment.NewLine + "Исключение: \"" + ex.Message + "\"", FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    ParsedTree = FData;
                    Result = true;
                }

                // Filled by the Collect methods and RebuildListsWithIDs, then handed unchanged to
                // LoadTreeFromFile in the loading stage.
                List<TAddOrChangeItem> ChangingList = new List<TAddOrChangeItem>();
                List<TAddOrChangeItem> AddingList = new List<TAddOrChangeItem>();
                List<TDeviceNodeData> DeletingList = new List<TDeviceNodeData>();
                List<Tuple<Int32, Boolean>> GUOList = new List<Tuple<Int32, Boolean>>();
                Dictionary<String, TDeviceNodeData> IDs = new Dictionary<String, TDeviceNodeData>();
                Boolean IsNeedToRename = false;

                if (Result)
                {
                    // From here on, Result becomes true again only if the user answers Yes in
                    // ImportChangeForm.
                    Result = false;
                    try
                    {
                        Label1.Font = new Font(Label1.Font, FontStyle.Regular);
                        Image1.Image = FMainForm.WaitImageList.Images[0];
                        Label2.Font = new Font(Label2.Font, FontStyle.Bold);
                        Image2.Image = FMainForm.WaitImageList.Images[1];
                        Label3.Font = new Font(Label2.Font, FontStyle.Regular);
                        Image3.Image = null;

                        ProgressBar.Value = 0;

                        // The comparison is rooted at the device selected in the main tree. The
                        // XML document element stands for that device.
                        TDeviceNodeData Device = (TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag;
                        XmlDocument ConfigXML = new XmlDocument();
                        // A null resolver keeps LoadXml from fetching external DTDs or entities
                        // referenced by the text.
                        ConfigXML.XmlResolver = null;
                        try
                        {
                            ConfigXML.LoadXml(ParsedTree);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(@"Некорректный файл конфигурации:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Set before closing so FormClosing does not ask whether to abort.
                            FCanClose = true;
                            DialogResult = DialogResult.OK;
                            return;
                        }
                        ProgressBar.Value = 20;
                        // The order matters. CollectIDs and RebuildListsWithIDs need the adding
                        // and deleting lists already filled, because they turn a delete and an add
                        // that share an ID into a single change.
                        CollectChanges(ConfigXML.DocumentElement.ChildNodes, Device, ref ChangingList, ref AddingList, true, null);
                        ProgressBar.Value = 40;
                        // When this flag is off, DeletingList stays empty, so RebuildListsWithIDs
                        // can pair nothing and the confirmation form shows no deletion tree.
                        if (FIsDeleteMissed) CollectDeletes(ConfigXML.DocumentElement.ChildNodes, Device, ref DeletingList);
                        ProgressBar.Value = 50;
                        CollectIDs(Device, ref IDs);
                        RebuildListsWithIDs(Device, ref AddingList, ref ChangingList, ref DeletingList, IDs);
                        ProgressBar.Value = 60;
                        CollectGUOGroups(ConfigXML.DocumentElement.ChildNodes, ref GUOList);
                        ProgressBar.Value = 70;

                        // With deletions, the form is 500 pixels high, resizable and shows a tree
                        // of the devices to be removed. Without them, it is a compact fixed dialog
                        // 160 pixels high.
                        ImportChangeForm ChangeForm = new ImportChangeForm();
                        ChangeForm.DeletingTreeView.ImageList = FMainForm.DevIcon16List;
                        if (DeletingList.Count > 0) ChangeForm.Height = 500;
                        else ChangeForm.Height = 160;
                        ChangeForm.DeletingTreeView.Visible = DeletingList.Count > 0;
                        ChangeForm.DeletingLabel.Visible = DeletingList.Count > 0;
                        ChangeForm.MaximizeBox = DeletingList.Count > 0;
                        if (DeletingList.Count > 0) ChangeForm.FormBorderStyle = FormBorderStyle.Sizable;
                        else ChangeForm.FormBorderStyle = FormBorderStyle.FixedSingle;
                        if (DeletingList.Count > 0)
                        {
                            ChangeForm.DeletingTreeView.BeginUpdate();
                            try
                            {
                                // The root stands for the selected device and is grey because it
                                // is context, not something being deleted.
                                TreeNode RootNode = new TreeNode(Device.Name, Device.ParsedElement.IconIndex, Device.ParsedElement.IconIndex)
                                {
                                    ForeColor = Color.DarkGray
                                };
                                ChangeForm.DeletingTreeView.Nodes.Add(RootNode);
                                FillTreeOfDeletingDevices(RootNode, Device, DeletingList, ChangeForm.DeletingTreeView);
                                RootNode.ExpandAll();
                            }
                            finally
                            {
                                ChangeForm.DeletingTreeView.EndUpdate();
                            }
                        }
                        ProgressBar.Value = 90;
                        // Only a Yes answer continues. The rename checkbox is read after the
                        // dialog closes and is passed on to LoadTreeFromFile.
                        Result = ChangeForm.ShowDialog() == DialogResult.Yes;
                        IsNeedToRename = ChangeForm.RenameCheckBox.Checked;
                        ProgressBar.Value = 100;
                        if (!Result) MessageBox.Show("Импорт конфигурации отменён", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        // Catches failures in the comparison, for example Int32.Parse on a
                        // non-numeric DevType, Address or Addr attribute, or Boolean.Parse on
                        // CanModify. The dialog then closes without loading anything.
                        MessageBox.Show(@"Ошибка загрузки файла конфигурации:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        FCanClose = true;
                        DialogResult = DialogResult.OK;
                        return;
                    }
                }

                if (Result)
                {
                    Result = false;
                    Label1.Font = new Font(Label1.Font, FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];
                    Label2.Font = new Font(Label2.Font, FontStyle.Regular);
                    Image2.Image = FMainForm.WaitImageList.Images[0];
                    Label3.Font = new Font(Label3.Font, FontStyle.Bold);
                    Image3.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;

                    // If any changing item carries ParentDeviceNodeForIDs, the whole tree is
                    // rebuilt from the selected path afterwards. Otherwise only the selected
                    // node's children are refreshed.
                    Boolean IsParentChange = false;
                    foreach (TAddOrChangeItem AddOrChangeItem in ChangingList)
                    {
                        if (AddOrChangeItem.ParentDeviceNodeForIDs != null)
                        {
                            IsParentChange = true;
                            break;
                        }
                    }
                    try
                    {
                        // Item1 reports success and Item2 whether anything was changed. An
                        // exception is swallowed by the empty catch and leaves Result false.
                        Tuple<Boolean, Boolean> LoadResult = await FMainForm.LoadTreeFromFile((TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag, FCallbackObject, FCancelTokenSource.Token, ChangingList, AddingList, DeletingList, GUOList, IDs, IsNeedToRename, FIsLoadConfigOnStart);
                        Result = LoadResult.Item1;
                        FIsAnyChanged = LoadResult.Item2;
                    }
                    catch
                    {
                    }
                    // On failure the user may roll back all changes. If they decline but something
                    // already changed, the else branch still refreshes the tree and raises
                    // OnChangedData.
                    if (!Result && MessageBox.Show(@"Ошибка обработки файла конфигурации." + Environment.NewLine + @"Возможны некорректное обновление данных и нестабильная работа." + Environment.NewLine + @"Отменить частично проведённые изменения?", FMainForm.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes) FMainForm.RollbackAll();
                    else if (FIsAnyChanged)
                    {
                        if (IsParentChange) FMainForm.UpdateAllTree(FMainForm.TreeView.SelectedNode.FullPath);
                        else FMainForm.UpdateChildsFromSelectedNode();
                        FMainForm.OnChangedData();
                    }
                    Label3.Font = new Font(Label2.Font, FontStyle.Regular);
                    Image3.Image = FMainForm.WaitImageList.Images[0];
                    ProgressBar.Value = ProgressBar.Maximum;
                }
            }
            else
            {
                // Export has three stages: building the device tree, adding groupings, and
                // converting and writing the file.
                Text = "Экспорт данных в файл";
                Label1.Text = "Подготовка устройств и параметров";
                Label2.Text = "Подготовка группировок";
                Label3.Text = "Формирование данных в файл конфигурации";
                TExportHelper Export = null;
                try
                {
                    // A null helper means failure. Exceptions are only logged, and the user is
                    // told about the failure after the groupings stage.
                    Export = await FMainForm.SaveTreeToFile((TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag, FCallbackObject, FCancelTokenSource.Token);
                    Result = Export != null;
                }
                catch (Exception ex)
                {
                    TLogCommonFunc.ErrorMes("Ошибка при выгрузке в файл: " + ex.Message);
                }
                if (Result)
                {
                    Label1.Font = new Font(Label1.Font, FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];
                    Label2.Font = new Font(Label2.Font, FontStyle.Bold);
                    Image2.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;
                    try
                    {
                        // Adds the groupings to the same helper, so its XMLTree holds both devices
                        // and groups before it is converted.
                        Result = await FMainForm.GetGroupsForSaveToFile(Export, FCallbackObject, FCancelTokenSource.Token);
                    }
                    catch (Exception ex)
                    {
                        TLogCommonFunc.ErrorMes("Ошибка при выгрузке в файл: " + ex.Message);
                    }
                }
                // A failure while the tree or the groupings were built has been logged; the user
                // is told that nothing was written.
                if (!Result && !FCancelTokenSource.IsCancellationRequested)
                    MessageBox.Show("Ошибка формирования данных для выгрузки в файл", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

                if (Result)
                {
                    // Reset so that only a successful conversion and save leave Result true.
                    Result = false;

                    Label1.Font = new Font(Label1.Font, FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];
                    Label2.Font = new Font(Label2.Font, FontStyle.Regular);
                    Image2.Image = FMainForm.WaitImageList.Images[0];
                    Label3.Font = new Font(Label3.Font, FontStyle.Bold);
                    Image3.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;

                    String ParsedTree = "";
                    // The library converts the exported XML into the file's content format.
                    if (FDllPath != "")
                    {
                        try
                        {
                            Boolean f(Type t) => t.GetInterfaces().Contains(typeof(IExtConfig));
                            Type FuncType = Assembly.LoadFrom(FDllPath).GetTypes().FirstOrDefault(f);
                            if (FuncType == null) throw new Exception("Ошибка загрузки DLL: не получен тип");
                            IExtConfig Obj = (IExtConfig)Activator.CreateInstance(FuncType);
                            if (Obj == null) throw new Exception("Ошибка загрузки DLL: не создан инстанс");
                            Tuple<Boolean, String> ResultFromDLL = await Obj.ConfigExport(Export.XMLTree.ToString(), FCallbackObject, FCancelTokenSource.Token);
                            if (ResultFromDLL == null) throw new Exception("ConfigExport во внешней DLL вернул null");
                            // If the user aborted meanwhile, nothing is saved.
                            Result = !FCancelTokenSource.IsCancellationRequested;
                            if (!FCancelTokenSource.IsCancellationRequested)
                            {
                                if (!ResultFromDLL.Item1)
                                {
                                    String ErrorMsg = "Возможно, экспорт не реализован.";
                                    // An empty message from the library is replaced by a generic
                                    // note that export may not be implemented.
                                    if (ResultFromDLL.Item2 != "") ErrorMsg = ResultFromDLL.Item2;
                                    MessageBox.Show(@"Ошибка обработки файла конфигурации." + Environment.NewLine + ErrorMsg, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Result = false;
                                    FCanClose = true;
                                    DialogResult = DialogResult.OK;
                                    return;
                                }
                            }
                            // The library's converted text is what goes to the file.
                            ParsedTree = ResultFromDLL.Item2;
                        }
                        catch (Exception ex)
                        {
                            // An exception leaves Result false, so nothing is written. The
                            // library's message is shown with its file name.
                            MessageBox.Show(@"Ошибка работы библиотеки расширения конфигуртора """ + Path.GetFileName(FDllPath) + @"""." + Environment.NewLine + "Исключение: \"" + ex.Message + "\"", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        ParsedTree = Export.XMLTree.ToString();
                        Result = true;
                    }

                    if (Result)
                    {
                        Result = false;
                        try
                        {
                            // The text is parsed again as XML even when it comes from the library.
                            // Output that is not well-formed XML with one root is logged here and
                            // nothing is saved.
                            XElement XMLTree = XElement.Parse(ParsedTree);
                            XMLTree.Save(FData);
                            Result = true;
                        }
                        catch (Exception ex)
                        {
                            TLogCommonFunc.ErrorMes("Ошибка при сохранении в файл: " + ex.Message);
                        }
                    }

                }
                Label3.Font = new Font(Label2.Font, FontStyle.Regular);
                Image3.Image = FMainForm.WaitImageList.Images[0];
                ProgressBar.Value = ProgressBar.Maximum;
                // For export, the value returned to the caller means the file was written.
                FIsAnyChanged = Result;
                if (Result) MessageBox.Show("Выгрузка данных в файл успешна", FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Reached by both branches. Setting DialogResult ends ShowDialog in RunImportExport.
            FCanClose = true;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Runs synchronously and does not show this form. For each entry in FAllDriversConfig it
        /// finds root nodes whose SDN matches the key and builds change lists from the entry's XML.
        /// It asks for one combined confirmation, then applies each device in turn with
        /// LoadTreeFromFile, blocking on the task's Result. It stops at the first device that fails
        /// and finally rebuilds the whole tree at APath.
        /// </summary>
        public void FullSystemImport(String APath)
        {
            Boolean IsGood = true;
            // Each tuple holds, in order: the device, the changing list, the adding list, the
            // deleting list, the GUO list and the ID map, matching the LoadTreeFromFile arguments
            // used below.
            List<Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>>> ChangeInfo = new List<Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>>>();
            foreach (KeyValuePair<Int32, String> KeyValue in FAllDriversConfig)
            {
                foreach (TreeNode TreeNode in FMainForm.TreeView.Nodes)
                {
                    TDeviceNodeData Device = (TDeviceNodeData)TreeNode.Tag;
                    // Nodes without a Tag or without BSubDevice never match. If two root nodes
                    // share an SDN, each gets its own entry built from the same XML.
                    if (KeyValue.Key == Device?.BSubDevice?.SDN)
                    {
                        try
                        {
                            List<TAddOrChangeItem> ChangingList = new List<TAddOrChangeItem>();
                            List<TAddOrChangeItem> AddingList = new List<TAddOrChangeItem>();
                            List<TDeviceNodeData> DeletingList = new List<TDeviceNodeData>();
                            List<Tuple<Int32, Boolean>> GUOList = new List<Tuple<Int32, Boolean>>();
                            XmlDocument ConfigXML = new XmlDocument();
                            ConfigXML.XmlResolver = null;
                            ConfigXML.LoadXml(KeyValue.Value);
                            CollectChanges(ConfigXML.DocumentElement.ChildNodes, Device, ref ChangingList, ref AddingList, true);
                            if (FIsDeleteMissed) CollectDeletes(ConfigXML.DocumentElement.ChildNodes, Device, ref DeletingList);
                            Dictionary<String, TDeviceNodeData> IDs = new Dictionary<String, TDeviceNodeData>();
                            CollectIDs(Device, ref IDs);
                            RebuildListsWithIDs(Device, ref AddingList, ref ChangingList, ref DeletingList, IDs);
                            CollectGUOGroups(ConfigXML.DocumentElement.ChildNodes, ref GUOList);
                            ChangeInfo.Add(new Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>>(Device, ChangingList, AddingList, DeletingList, GUOList, IDs));
                        }
                        catch
                        {
                            // A failure for one device marks the whole run as bad. The others are
                            // still collected, but no changes are applied, because applying
                            // requires IsGood.
                            IsGood = false;
                        }
                    }
                }
            }

            Boolean IsXmlReady = true;
            Boolean IsAnyRename = false;

            // With an empty dictionary, no dialog is shown; IsXmlReady stays true and the tree is
            // still rebuilt below.
            if (FAllDriversConfig.Count > 0)
            {
                Int32 DeletingDeviceCount = 0;
                foreach (Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>> Tuple in ChangeInfo) DeletingDeviceCount += Tuple.Item4.Count;
                ImportChangeForm ChangeForm = new ImportChangeForm();
                ChangeForm.DeletingTreeView.ImageList = FMainForm.DevIcon16List;
                // The form is taller than in the single-device import because the deletion tree
                // can hold one root per device.
                if (DeletingDeviceCount > 0) ChangeForm.Height = 600;
                else ChangeForm.Height = 160;
                ChangeForm.DeletingTreeView.Visible = DeletingDeviceCount > 0;
                ChangeForm.DeletingLabel.Visible = DeletingDeviceCount > 0;
                ChangeForm.MaximizeBox = DeletingDeviceCount > 0;
                if (DeletingDeviceCount > 0) ChangeForm.FormBorderStyle = FormBorderStyle.Sizable;
                else ChangeForm.FormBorderStyle = FormBorderStyle.FixedSingle;
                if (DeletingDeviceCount > 0)
                {
                    ChangeForm.DeletingTreeView.BeginUpdate();
                    try
                    {
                        foreach (Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>> Tuple in ChangeInfo)
                        {
                            TreeNode RootNode = new TreeNode(Tuple.Item1.Name, Tuple.Item1.ParsedElement.IconIndex, Tuple.Item1.ParsedElement.IconIndex)
                            {
                                ForeColor = Color.DarkGray
                            };
                            ChangeForm.DeletingTreeView.Nodes.Add(RootNode);
                            FillTreeOfDeletingDevices(RootNode, Tuple.Item1, Tuple.Item4, ChangeForm.DeletingTreeView);
                            RootNode.ExpandAll();
                        }
                    }
                    finally
                    {
                        ChangeForm.DeletingTreeView.EndUpdate();
                    }
                }
                // This single answer and the rename checkbox apply to every device.
                IsXmlReady = ChangeForm.ShowDialog() == DialogResult.Yes;
                IsAnyRename = ChangeForm.RenameCheckBox.Checked;
            }

            if (IsGood && IsXmlReady)
            {
                foreach (Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<Int32, Boolean>>, Dictionary<String, TDeviceNodeData>> Tuple in ChangeInfo)
                {
                    try
                    {
                        // Passes no callback, a fresh token that is never cancelled, and true as
                        // the last argument. Reading Result blocks until the task finishes, and an
                        // exception from the task is caught below.
                        Task<Tuple<Boolean, Boolean>> DeviceTask = FMainForm.LoadTreeFromFile(Tuple.Item1, null, new CancellationTokenSource().Token, Tuple.Item2, Tuple.Item3, Tuple.Item4, Tuple.Item5, Tuple.Item6, IsAnyRename, true);
                        // With &=, one false result stays false for all later devices.
                        IsGood &= DeviceTask.Result.Item1;
                    }
                    catch
                    {
                        IsGood = false;
                    }
                    // Stops at the first failing device. Devices applied before it keep their
                    // changes.
                    if (!IsGood)
                    {
                        MessageBox.Show("Ошибка получения конфигурации при запуске конфигуратора. Обратитесь в техническую поддержку.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }
                }
            }

            // On cancel, the user is warned and the tree is not rebuilt.
            if (!IsXmlReady)
            {
                MessageBox.Show("Внимание! При отмене получения данных возможна неверная работа оборудования." + Environment.NewLine + Environment.NewLine + "Рекомендуется повторно открыть конфигуратор.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                FMainForm.UpdateAllTree(APath);
                // Reports a failure from the collection phase, where the apply loop does not run,
                // as well as one from the loop.
                if (!IsGood) MessageBox.Show("Ошибка получения конфигурации при запуске конфигуратора. Обратитесь в техническую поддержку.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches the "node" elements at one XML level against AParentDevice's children by DevType
        /// and Address. A match adds a changing item for the existing device, and the search
        /// continues one level down under it. A node with no match becomes an adding item; its
        /// descendants become adding items under it, through a null parent and AJustNowAddedParent.
        /// For example, under a device with child DevType 5 Address 3, a node with DevType 5
        /// Address 3 is a change and one with DevType 5 Address 4 is an addition.
        /// </summary>
        private void CollectChanges(XmlNodeList AXmlNodeList, TDeviceNodeData AParentDevice, ref List<TAddOrChangeItem> AChangingList, ref List<TAddOrChangeItem> AAddingList, Boolean AIsNativeDevice, TAddOrChangeItem AJustNowAddedParent = null)
        {
            // AIsNativeDevice is true only in the top call. If that level holds a params or groups
            // element, the root device itself gets one changing item, built from the element that
            // contains them.
            if (AIsNativeDevice) for (Int32 i = 0; i < AXmlNodeList.Count; i++) if (AXmlNodeList[i].Name.ToLower() == "params" || AXmlNodeList[i].Name.ToLower() == "groups") { AChangingList.Add(new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i].ParentNode)); break; }
            for (Int32 i = 0; i < AXmlNodeList.Count; i++)
            {
                if (AXmlNodeList[i].Name.ToLower() == "node")
                {
                    if (AParentDevice == null)
                    {
                        // With a null parent, the node is a child of a device added earlier in
                        // this walk and is linked to it through AJustNowAddedParent.
                        TAddOrChangeItem AddItem = new TAddOrChangeItem(null, AJustNowAddedParent, AXmlNodeList[i]);
                        AAddingList.Add(AddItem);
                        CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false, AddItem);
                    }
                    else if (AParentDevice.Count == 0)
                    {
                        // The parent has no children, so nothing can match; the node is added
                        // under the existing parent.
                        TAddOrChangeItem AddItem = new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i]);
                        AAddingList.Add(AddItem);
                        CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false, AddItem);
                    }
                    else
                    {
                        Boolean IsFound = false;
                        for (Int32 j = 0; j < AParentDevice.Count; j++)
                        {
                            // A node without DevType or Address never matches and is treated as an
                            // addition. Non-numeric values make Int32.Parse throw, and the
                            // exception reaches the caller.
                            if (AXmlNodeList[i].Attributes != null && AXmlNodeList[i].Attributes["DevType"] != null && AXmlNodeList[i].Attributes["Address"] != null)
                                if (Int32.Parse(AXmlNodeList[i].Attributes["DevType"].Value) == AParentDevice[j].DevType
                                    && Int32.Parse(AXmlNodeList[i].Attributes["Address"].Value) == AParentDevice[j].Addr)
                                {
                                    AChangingList.Add(new TAddOrChangeItem(AParentDevice[j], null, AXmlNodeList[i]));
                                    CollectChanges(AXmlNodeList[i].ChildNodes, AParentDevice[j], ref AChangingList, ref AAddingList, false);
                                    IsFound = true;
                                }
                            // The first matching child wins. Two XML nodes with the same DevType
                            // and Address both match that same device.
                            if (IsFound) break;
                        }
                        if (!IsFound)
                        {
                            TAddOrChangeItem AddItem = new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i]);
                            AAddingList.Add(AddItem);
                            CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false, AddItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the existing children of AParentDevice and looks, at the same XML level, for a
        /// "node" with equal DevType and Address. A match is searched again one level down, and a
        /// child with no match has its whole subtree treated as missing. Descendants are added
        /// before their parent. A device whose ParsedElement.IsDefaultNode is set is never added,
        /// but its missing descendants still are.
        /// </summary>
        private void CollectDeletes(XmlNodeList AXmlNodeList, TDeviceNodeData AParentDevice, ref List<TDeviceNodeData> ADeletingList)
        {
            for (Int32 l = 0; l < AParentDevice.Count; l++)
            {
                Boolean IsFound = false;
                // A null or empty list means no child exists in the XML, so every child and its
                // subtree count as missing.
                if (AXmlNodeList == null || AXmlNodeList.Count == 0) CollectDeletes(null, AParentDevice[l], ref ADeletingList);
                else
                {
                    for (Int32 i = 0; i < AXmlNodeList.Count; i++)
                        if (AXmlNodeList[i].Name.ToLower() == "node" && IsFound == false)
                        {
                            if (AXmlNodeList[i].Attributes != null && AXmlNodeList[i].Attributes["DevType"] != null && AXmlNodeList[i].Attributes["Address"] != null)
                                IsFound = Int32.Parse(AXmlNodeList[i].Attributes["DevType"].Value) == AParentDevice[l].DevType
                                    && Int32.Parse(AXmlNodeList[i].Attributes["Address"].Value) == AParentDevice[l].Addr;
                            if (IsFound) CollectDeletes(AXmlNodeList[i].ChildNodes, AParentDevice[l], ref ADeletingList);
                        }
                    if (IsFound == false) CollectDeletes(null, AParentDevice[l], ref ADeletingList);
                }
                if ((IsFound == false) && !AParentDevice[l].ParsedElement.IsDefaultNode)
                    ADeletingList.Add(AParentDevice[l]);
            }
        }

        /// <summary>
        /// Reads only "guogroup" elements directly inside top-level "guogroups" elements. Each one
        /// with an Addr yields a pair of the address and CanModify. CanModify defaults to false
        /// when absent, and Boolean.Parse throws on values other than true or false.
        /// </summary>
        private void CollectGUOGroups(XmlNodeList AXmlNodeList, ref List<Tuple<Int32, Boolean>> AGUOList)
        {
            for (Int32 j = 0; j < AXmlNodeList.Count; j++)
            {
                if (AXmlNodeList[j].Name.ToLower() == "guogroups")
                {
                    for (Int32 i = 0; i < AXmlNodeList[j].ChildNodes.Count; i++)
                    {
                        if (AXmlNodeList[j].ChildNodes[i].Name.ToLower() == "guogroup" && AXmlNodeList[j].ChildNodes[i].Attributes != null && AXmlNodeList[j].ChildNodes[i].Attributes["Addr"] != null)
                        {
                            Boolean CanModify = false;
                            if (AXmlNodeList[j].ChildNodes[i].Attributes["CanModify"] != null) CanModify = Boolean.Parse(AXmlNodeList[j].ChildNodes[i].Attributes["CanModify"].Value);
                            AGUOList.Add(new Tuple<Int32, Boolean>(Int32.Parse(AXmlNodeList[j].ChildNodes[i].Attributes["Addr"].Value), CanModify));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs an added XML node with a device that is due for deletion and has the same ID. The
        /// pair becomes one change, moving the existing device, instead of a delete and an add. The
        /// loop runs backwards so that Remove does not shift items that have not been visited yet.
        /// </summary>
        private void RebuildListsWithIDs(TDeviceNodeData AParentDevice, ref List<TAddOrChangeItem> AAddingList, ref List<TAddOrChangeItem> AChangingList, ref List<TDeviceNodeData> ADeletingList, Dictionary<String, TDeviceNodeData> AIDs)
        {
            // With no IDs in the existing tree, nothing can be paired.
            if (AIDs.Count() == 0) return;
            for (Int32 i = AAddingList.Count - 1; i >= 0; i--)
            {
                TAddOrChangeItem AddItem = AAddingList[i];
                String ID = AddItem.GetID();
                if (ID != "" && AIDs.ContainsKey(ID))
                {
                    TDeviceNodeData DeletingDevice = AIDs[ID];
                    // An ID that belongs to a device not due for deletion leaves the item as a
                    // plain addition.
                    if (ADeletingList.Contains(DeletingDevice))
                    {
                        AAddingList.Remove(AddItem);
                        ADeletingList.Remove(DeletingDevice);
                        if (AddItem.DeviceNodeData != null)
                        {
                            // For an item added under an existing device, that device is handed to
                            // ChangeParent, and the item then points at the matched device itself.
                            AddItem.ChangeParent(AddItem.DeviceNodeData);
                            AddItem.DeviceNodeData = DeletingDevice;
                        }
                        else if (AddItem.ParentJustNowAddedNode != null) AddItem.DeviceNodeData = DeletingDevice;
                        // Added at the end of the changing list, after the changes found by
                        // CollectChanges.
                        AChangingList.Add(AddItem);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the device and all its descendants depth first and maps each non-empty "ID"
        /// parameter value to its device. On duplicate values the indexer overwrites, so the device
        /// visited last is kept.
        /// </summary>
        private void CollectIDs(TDeviceNodeData ADevice, ref Dictionary<String, TDeviceNodeData> IDs)
        {
            TParam Param = ADevice.GetParamByID("ID");
            if (Param != null && Param.Value != "") IDs[Param.Value] = ADevice;
            foreach (TDeviceNodeData Node in ADevice) CollectIDs(Node, ref IDs);
        }

        /// <summary>
        /// A linear search of the deleting list, run once for each device shown in the preview
        /// tree.
        /// </summary>
        private Boolean IsDeletingDevice(TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList)
        {
            foreach (TDeviceNodeData DevNode in ADeletingList) if (DevNode == ADeviceNode) return true;
            return false;
        }

        /// <summary>
        /// Builds the deletion preview. It first copies the whole subtree, then prunes branches
        /// that contain no deletions, and selects the first device to be deleted.
        /// </summary>
        private void FillTreeOfDeletingDevices(TreeNode ATreeNode, TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList, TreeView ATreeView)
        {
            TreeNode SelectedNode = null;
            FillFullTree(ATreeNode, ADeviceNode, ADeletingList, ref SelectedNode);
            ClearUndeletingDevices(ATreeNode, SelectedNode, ATreeView);
        }

        /// <summary>
        /// A device due for deletion is shown in maroon, and it and all its ancestors get Tag = 1,
        /// marking them to be kept. Nodes left with a null Tag have no deletion at or below them.
        /// The first deleting node in depth-first order is remembered in ASelectedNode.
        /// </summary>
        private void FillFullTree(TreeNode ATreeNode, TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList, ref TreeNode ASelectedNode)
        {
            foreach (TDeviceNodeData DevNode in ADeviceNode)
            {
                TreeNode TreeNode = new TreeNode() { Text = DevNode.Name };
                if (IsDeletingDevice(DevNode, ADeletingList))
                {
                    TreeNode.ForeColor = Color.Maroon;
                    TreeNode.Tag = 1;
                    TreeNode TreeParent = ATreeNode;
                    while (TreeParent != null)
                    {
                        TreeParent.Tag = 1;
                        TreeParent = TreeParent.Parent;
                    }
                    if (ASelectedNode == null) ASelectedNode = TreeNode;
                }
                else TreeNode.ForeColor = Color.DarkGray;
                TreeNode.ImageIndex = DevNode.ParsedElement.IconIndex;
                TreeNode.SelectedImageIndex = TreeNode.ImageIndex;
                ATreeNode.Nodes.Add(TreeNode);
                FillFullTree(TreeNode, DevNode, ADeletingList, ref ASelectedNode);
            }
        }

        /// <summary>
        /// Removes child nodes whose Tag is null, iterating backwards because Remove shifts the
        /// indices. Kept nodes are pruned further down, and the root passed in is never removed.
        /// </summary>
        private void ClearUndeletingDevices(TreeNode ATreeNode, TreeNode ASelectedNode, TreeView ATreeView)
        {
            for (Int32 i = ATreeNode.Nodes.Count - 1; i >= 0; i--)
                if (ATreeNode.Nodes[i].Tag == null) ATreeNode.Nodes[i].Remove();
                else
                {
                    ClearUndeletingDevices(ATreeNode.Nodes[i], ASelectedNode, ATreeView);
                    // Selecting the node makes the tree show the first device to be deleted.
                    if (ATreeNode.Nodes[i] == ASelectedNode) ATreeView.SelectedNode = ATreeNode.Nodes[i];
                }

        }

        /// <summary>
        /// While work runs, any close, whether by the Cancel button, the Escape key through
        /// CancelButton, or the title bar, asks for confirmation. Yes cancels the token and lets
        /// the close proceed; No keeps the dialog open.
        /// </summary>
        private void TImportWaitForm_FormClosing(Object sender, FormClosingEventArgs e)
        {
            if (!FCanClose)
            {
                if (MessageBox.Show("Прервать операцию?", FMainForm.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) FCancelTokenSource.Cancel();
                else e.Cancel = true;
            }
        }

        /// <summary>
        /// Close raises FormClosing, where the abort question is asked while work is still running.
        /// </summary>
        private void AllCancelButton_Click(Object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }



        /// <summary>
        /// Builds the controls and their layout. The stage label texts set here are replaced in the
        /// Shown handler for each direction.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources1 = new ComponentResourceManager(typeof(TImportWaitForm));
            Label1 = new Label();
            AllCancelButton = new Button();
            Label2 = new Label();
            ProgressBar = new ProgressBar();
            Image2 = new PictureBox();
            Image1 = new PictureBox();
            Image3 = new PictureBox();
            Label3 = new Label();
            ((ISupportInitialize)Image2).BeginInit();
            ((ISupportInitialize)Image1).BeginInit();
            ((ISupportInitialize)Image3).BeginInit();
            SuspendLayout();
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(204)));
            Label1.Location = new Point(45, 24);
            Label1.Name = "Label1";
            Label1.Size = new Size(244, 13);
            Label1.TabIndex = 0;
            Label1.Text = "Разбор данных из файла конфигурации";
            // 
            // AllCancelButton
            // 
            AllCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            AllCancelButton.DialogResult = DialogResult.Cancel;
            AllCancelButton.Location = new Point(231, 141);
            AllCancelButton.Name = "AllCancelButton";
            AllCancelButton.Size = new Size(192, 26);
            AllCancelButton.TabIndex = 2;
            AllCancelButton.Text = "Отмена";
            AllCancelButton.UseVisualStyleBackColor = true;
            AllCancelButton.Click += AllCancelButton_Click;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new Point(45, 49);
            Label2.Name = "Label2";
            Label2.Size = new Size(143, 13);
            Label2.TabIndex = 3;
            Label2.Text = "Анализ изменений данных";
            // 
            // ProgressBar
            // 
            ProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ProgressBar.Location = new Point(24, 105);
            ProgressBar.Name = "ProgressBar";
            ProgressBar.Size = new Size(399, 20);
            ProgressBar.TabIndex = 4;
            // 
            // Image2
            // 
            Image2.Location = new Point(24, 47);
            Image2.Name = "Image2";
            Image2.Size = new Size(18, 17);
            Image2.TabIndex = 6;
            Image2.TabStop = false;
            // 
            // Image1
            // 
            Image1.Image = (Image)resources1.GetObject("Image1.Image");
            Image1.Location = new Point(24, 22);
            Image1.Name = "Image1";
            Image1.Size = new Size(18, 17);
            Image1.TabIndex = 5;
            Image1.TabStop = false;
            // 
            // Image3
            // 
            Image3.Location = new Point(24, 74);
            Image3.Name = "Image3";
            Image3.Size = new Size(18, 17);
            Image3.TabIndex = 8;
            Image3.TabStop = false;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new Point(45, 76);
            Label3.Name = "Label3";
            Label3.Size = new Size(177, 13);
            Label3.TabIndex = 7;
            Label3.Text = "Загрузка данных в конфигуратор";
            // 
            // TImportWaitForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = AllCancelButton;
            ClientSize = new Size(448, 180);
            Controls.Add(Image3);
            Controls.Add(Label3);
            Controls.Add(Image2);
            Controls.Add(Image1);
            Controls.Add(ProgressBar);
            Controls.Add(Label2);
            Controls.Add(AllCancelButton);
            Controls.Add(Label1);
            Icon = (Icon)resources1.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TImportWaitForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Импорт данных из файла конфигурации";
            FormClosing += TImportWaitForm_FormClosing;
            Shown += TImportWaitForm_Shown;
            ((ISupportInitialize)Image2).EndInit();
            ((ISupportInitialize)Image1).EndInit();
            ((ISupportInitialize)Image3).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
