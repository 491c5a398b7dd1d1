/*
 * Dialog that adds several devices of one template class under the tree's selected node. MainForm
 * and Node must be set before the dialog is shown, and MaxCount limits the count. OK creates the
 * devices and marks the parent changed. It then refreshes the child list, expands the node,
 * reloads the selection and reports the change.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace DriverConfig
{
    /// <summary>
    /// Форма добавления нескольких устройств одного класса в выделенный узел
    /// </summary>
    public class MultipleAddForm : Form
    {
        private readonly NumericUpDown CountEdit = new NumericUpDown();
        private readonly Button OkButton = new Button();
        private readonly Button AllCancelButton = new Button();

        /// <summary>Форма конфигуратора</summary>
        public ConfigForm MainForm { get; set; }
        /// <summary>Узел шаблона добавляемого класса</summary>
        public XmlNode Node { get; set; }
        /// <summary>Сколько устройств можно добавить</summary>
        public int MaxCount { get { return (int)CountEdit.Maximum; } set { CountEdit.Maximum = Math.Max(value, 1); } }

        public MultipleAddForm()
        {
            Text = "Добавление устройств";
            ClientSize = new Size(300, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "Количество:", Location = new Point(12, 17), AutoSize = true });
            CountEdit.Location = new Point(110, 14);
            // The range starts at 1, and the MaxCount setter raises any smaller maximum to 1. For
            // example, MaxCount = 0 still allows adding exactly one device.
            CountEdit.Minimum = 1;
            CountEdit.Value = 1;
            OkButton.Text = "Добавить";
            OkButton.Location = new Point(110, 52);
            // The dialog closes with OK after the Click handler has added the devices.
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Click += OkButton_Click;
            AllCancelButton.Text = "Отмена";
            AllCancelButton.Location = new Point(200, 52);
            AllCancelButton.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { CountEdit, OkButton, AllCancelButton });
            AcceptButton = OkButton;
            CancelButton = AllCancelButton;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // This needs a selected tree node whose Tag is a TDeviceNodeData; otherwise the access
            // or the cast throws.
            TDeviceNodeData LParent = (TDeviceNodeData)MainForm.TreeView.SelectedNode.Tag;
            // CountEdit.Value is a decimal, and the loop runs that many times. For Value = 3,
            // three devices are built from Node. The new objects are not kept here, and each is
            // passed LParent as its parent.
            for (int i = 0; i < CountEdit.Value; i++)
                new TDeviceNodeData(MainForm, LParent, null, Node, CancellationToken.None, true);
            LParent.IsChanged = true;
            // The child list is rebuilt before the node is expanded. The null-argument AfterSelect
            // call then reloads the tabs for the same selection.
            MainForm.UpdateChildsFromSelectedNode();
            MainForm.TreeView.SelectedNode.Expand();
            MainForm.TreeView_AfterSelect(null, null);
            MainForm.OnChangedData();
        }
    }
}
