/*
 * Dialog that copies parameter values into one device from another device of the same DevType
 * within the same driver. The constructor fills the list by walking the whole subtree of the
 * selected device's driver. The OK click copies only the parameters whose template node has
 * IsCopyParam set to true. It then marks the target changed and has ConfigForm reload the
 * selection and register the change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DriverConfig
{
    /// <summary>
    /// Форма копирования параметров (IsCopyParam) с другого устройства того же типа
    /// </summary>
    public class CopyParamsForm : Form
    {
        private readonly ConfigForm FMainForm;
        private readonly TDeviceNodeData FSelectedNode;
        private readonly ListBox DevicesListBox = new ListBox();
        private readonly Button OkButton = new Button();
        private readonly Button AllCancelButton = new Button();

        public CopyParamsForm(ConfigForm AMainForm, TDeviceNodeData ASelectedNode)
        {
            FMainForm = AMainForm;
            FSelectedNode = ASelectedNode;
            Text = "Копировать параметры в \"" + ASelectedNode.Name + "\"";
            ClientSize = new Size(400, 300);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "Копировать параметры с устройства:", Location = new Point(12, 9), AutoSize = true });
            DevicesListBox.Location = new Point(12, 30);
            DevicesListBox.Size = new Size(376, 220);
            DevicesListBox.DisplayMember = "Name";
            // The walk starts at the node returned by GetDriver, so candidates come from the whole
            // driver subtree, not just the siblings.
            FillDevices(ASelectedNode.GetDriver());
            OkButton.Text = "Копировать";
            OkButton.Location = new Point(212, 262);
            OkButton.AutoSize = true;
            // OK closes the dialog even when no device is selected; in that case the Click handler
            // copies nothing.
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Click += OkButton_Click;
            AllCancelButton.Text = "Отмена";
            AllCancelButton.Location = new Point(300, 262);
            AllCancelButton.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { DevicesListBox, OkButton, AllCancelButton });
            CancelButton = AllCancelButton;
        }

        /// <summary>
        /// The walk is depth-first: each child is checked and then its own children are visited, so
        /// the list follows tree order. The target itself is excluded by reference.
        /// </summary>
        private void FillDevices(TDeviceNodeData ADevice)
        {
            foreach (TDeviceNodeData LDevice in ADevice)
            {
                if (LDevice != FSelectedNode && LDevice.DevType == FSelectedNode.DevType) DevicesListBox.Items.Add(LDevice);
                FillDevices(LDevice);
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            TDeviceNodeData LSource = DevicesListBox.SelectedItem as TDeviceNodeData;
            // Nothing is selected, so nothing is copied.
            if (LSource == null) return;
            foreach (TParam LParam in FSelectedNode.Params)
            {
                TParam LSourceParam = LSource.GetParamByID(LParam.ID);
                // A value is copied only when the source has a parameter with the same ID and the
                // target's template node has IsCopyParam equal to "true", in any case. A missing
                // node, attribute list or attribute skips the parameter.
                if (LSourceParam != null && LParam.XMLNode?.Attributes?["IsCopyParam"]?.Value.ToLower() == "true")
                    LParam.Value = LSourceParam.Value;
            }
            // The device is marked changed even if no parameter matched.
            FSelectedNode.IsChanged = true;
            // Null arguments re-run the main form's selection handler so the property grid shows
            // the copied values.
            FMainForm.TreeView_AfterSelect(null, null);
            FMainForm.OnChangedData();
        }
    }
}
