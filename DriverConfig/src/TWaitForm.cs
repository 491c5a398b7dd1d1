/*
 * Runs one long operation on the configurator's device tree behind a small modal dialog that shows
 * only a wait message. The constructor keeps the main form, the operation ID and an untyped
 * argument array. The Shown handler paints the dialog, picks the operation, casts its arguments
 * and calls the main form's tree, selection and save methods. The work blocks the UI thread, and
 * whatever happens the handler sets DialogResult so that the caller's modal wait ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Jaldevan.Bastion.Com;
using BastionCommonConst;

namespace DriverConfig
{
    /// <summary>
    /// Долгие операции конфигуратора
    /// </summary>
    public enum TLongOperationID
    {
        Load,
        Save,
        Delete,
        DeleteFromChild
    }

    public sealed partial class ConfigForm
    {
        /// <summary>
        /// Модальная форма ожидания: выполняет долгую операцию над деревом конфигуратора и закрывается.
        /// </summary>
        private sealed class TWaitForm : Form
        {
            private readonly ConfigForm FMainForm;
            private readonly TLongOperationID FOperationID;
            /// <summary>
            /// Positional arguments cast in TWaitForm_Shown: Load takes core, driver ID, XML
            /// template and focused path; Save takes core and tree; Delete takes one bool;
            /// DeleteFromChild takes none. A missing element or a wrong type throws there and is
            /// reported as an operation error.
            /// </summary>
            private readonly object[] FParams;

            public TWaitForm(ConfigForm AMainForm, TLongOperationID AOperationID, object[] AParams)
            {
                FMainForm = AMainForm;
                FOperationID = AOperationID;
                FParams = AParams;
                Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Пожалуйста, подождите..." });
                ClientSize = new Size(300, 70);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                // Without a control box there is no close button, so the dialog closes only from
                // the Shown handler.
                ControlBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                Text = AMainForm.Text;
                Shown += TWaitForm_Shown;
            }

            private void TWaitForm_Shown(object sender, EventArgs e)
            {
                // Forces the wait label to paint now, because the operation below blocks the
                // message loop and the dialog would otherwise stay blank until it ends.
                Refresh();
                try
                {
                    switch (FOperationID)
                    {
                        case TLongOperationID.Load:
                            LoadTree((IBCore)FParams[0], (int)FParams[1], (XmlDocument)FParams[2], (string)FParams[3]);
                            break;
                        case TLongOperationID.Save:
                            SaveTree((IBCore)FParams[0], (TDrvsNodeData)FParams[1]);
                            break;
                        case TLongOperationID.Delete:
                            DeleteSelected((bool)FParams[0]);
                            break;
                        case TLongOperationID.DeleteFromChild:
                            DeleteFromChildList();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is swallowed here, so the caller gets DialogResult.OK whether
                    // or not the operation succeeded.
                    TLogCommonFunc.ErrorMes("Ошибка выполнения операции " + FOperationID + ": " + ex.Message);
                    MessageBox.Show("Ошибка выполнения операции: " + ex.Message, FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Ends the modal loop; Mono ignores Close() while the configurator is the
                    // active window.
                    DialogResult = DialogResult.OK;
                }
            }

            /// <summary>
            /// Чтение устройств драйвера из ядра и построение дерева; выделяется сохранённый узел, иначе первый.
            /// </summary>
            private void LoadTree(IBCore ACore, int ADrvID, XmlDocument ATemplate, string AFocusedPath)
            {
                // CancellationToken.None makes the load impossible to cancel, and the new tree is
                // installed before UpdateAllTree receives AFocusedPath.
                FMainForm.SetTree(new TDrvsNodeData(FMainForm, ACore, ADrvID, ATemplate, CancellationToken.None));
                FMainForm.UpdateAllTree(AFocusedPath);
                if (FMainForm.TreeView.SelectedNode == null && FMainForm.TreeView.Nodes.Count > 0)
                    FMainForm.TreeView.SelectedNode = FMainForm.TreeView.Nodes[0];
            }

            /// <summary>
            /// Запись изменённых параметров и групп в ядро; сохранённые драйверы перезагружаются при выходе.
            /// </summary>
            private void SaveTree(IBCore ACore, TDrvsNodeData ATree)
            {
                foreach (TDeviceNodeData LDriver in ATree)
                {
                    // A driver is saved only if it has changes or is queued for re-save after a
                    // template change; all other drivers are skipped untouched.
                    if (!FMainForm.IsNodeChangeExists(LDriver) && !FMainForm.IsNeedReSaveForChangedTemplateList.Contains(LDriver.BSubDevice.DeviceNo))
                        continue;
                    // The driver's own groups and XML params are written only when the driver node
                    // itself changed, while the recursive saves below run for every driver that
                    // passed the filter.
                    if (LDriver.IsChanged)
                    {
                        LDriver.SaveGroups();
                        LDriver.SaveXMLParams();
                    }
                    FMainForm.RecurseSaveGroups(LDriver);
                    FMainForm.RecurseSaveParams(LDriver);
                    ACore.DeviceManager.SaveSubDevice(LDriver.BSubDevice);
                    if (!FMainForm.ReloadDrvList.Contains(ATree.DrvID))
                        FMainForm.ReloadDrvList.Add(ATree.DrvID);
                }
                // The queue is cleared only after the loop, so an exception part way through
                // leaves it intact for the next save.
                FMainForm.IsNeedReSaveForChangedTemplateList.Clear();
                FMainForm.SaveAllParamsAsNodes();
                FMainForm.OnActualizeData();
            }

            /// <summary>
            /// Удаление выделенного узла или всего его содержимого
            /// </summary>
            private void DeleteSelected(bool AIsAllContent)
            {
                TreeNode LNode = FMainForm.TreeView.SelectedNode;
                TDeviceNodeData LData = (TDeviceNodeData)LNode.Tag;
                if (AIsAllContent)
                {
                    // Walks the children from the last index down, so if clearing one removes it
                    // from LData, the indices still to visit do not shift.
                    for (int i = LData.Count - 1; i >= 0; i--)
                        FMainForm.RecursiveClearAll(LData[i], LData[i].TreeNode);
                    FMainForm.UpdateChildsFromSelectedNode();
                    // The selection does not change here, so AfterSelect is raised by hand to
                    // refresh the views of the still-selected node.
                    FMainForm.TreeView_AfterSelect(null, null);
                }
                else
                {
                    // The parent is taken before clearing so it is still known afterwards; for a
                    // root node it is null, and then no node stays selected.
                    TreeNode LParentNode = LNode.Parent;
                    FMainForm.RecursiveClearAll(LData, LNode);
                    FMainForm.TreeView.SelectedNode = LParentNode;
                }
                FMainForm.OnChangedData();
            }

            /// <summary>
            /// Удаление устройств, выделенных в списке дочерних
            /// </summary>
            private void DeleteFromChildList()
            {
                // Copies the selected devices into a list first, so the loop does not enumerate
                // the live ListView selection while devices are cleared.
                List<TDeviceNodeData> LDevices = FMainForm.ChildListView.SelectedItems.Cast<ListViewItem>().Select(i => (TDeviceNodeData)i.Tag).ToList();
                foreach (TDeviceNodeData LDevice in LDevices)
                    if (!LDevice.ParsedElement.IsDefaultNode && LDevice.ParsedElement.IsAddDel)
                        FMainForm.RecursiveClearAll(LDevice, LDevice.TreeNode);
                FMainForm.UpdateChildsFromSelectedNode();
                FMainForm.TreeView_AfterSelect(null, null);
                FMainForm.OnChangedData();
            }
        }
    }
}
