/*
 * Confirmation dialog shown before an import is applied. The caller fills the public
 * DeletingTreeView with the devices that will be removed and reads RenameCheckBox.Checked
 * afterwards. The answer comes back as DialogResult.Yes or No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DriverConfig
{
    /// <summary>
    /// Подтверждение изменений при импорте конфигурации: список удаляемых устройств и переименование
    /// </summary>
    public class ImportChangeForm : Form
    {
        /// <summary>
        /// These fields are public so the caller can fill and read them directly.
        /// </summary>
        public TreeView DeletingTreeView = new TreeView();
        public Label DeletingLabel = new Label();
        public CheckBox RenameCheckBox = new CheckBox();

        public ImportChangeForm()
        {
            Text = "Импорт конфигурации";
            ClientSize = new Size(450, 160);
            ShowInTaskbar = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Label LQuestion = new Label { Text = "Загрузить изменения конфигурации?", Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
            DeletingLabel.Text = "Будут удалены устройства:";
            DeletingLabel.Dock = DockStyle.Top;
            DeletingTreeView.Dock = DockStyle.Fill;
            Panel LBottom = new Panel { Dock = DockStyle.Bottom, Height = 70 };
            RenameCheckBox.Text = "Переименовать устройства по шаблону";
            RenameCheckBox.Location = new Point(12, 8);
            RenameCheckBox.AutoSize = true;
            Button LYesButton = new Button { Text = "Да", DialogResult = DialogResult.Yes, Location = new Point(262, 38) };
            Button LNoButton = new Button { Text = "Нет", DialogResult = DialogResult.No, Location = new Point(350, 38) };
            LBottom.Controls.AddRange(new Control[] { RenameCheckBox, LYesButton, LNoButton });
            // WinForms docks controls from the end of the collection backwards. LBottom takes the
            // bottom edge, LQuestion the top, and DeletingLabel sits below the question. The Fill
            // tree, added first, gets what remains.
            Controls.AddRange(new Control[] { DeletingTreeView, DeletingLabel, LQuestion, LBottom });
            // Enter answers Yes and Escape answers No.
            AcceptButton = LYesButton;
            CancelButton = LNoButton;
        }
    }
}
