/*
 * Property-grid editor for passwords kept encrypted through TEncryptorDecryptor. It decrypts the
 * value into a masked text box in a small modal form, with a checkbox that unmasks it. OK returns
 * the text re-encrypted, and any other result keeps the original value.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using BastionCommonConst;

namespace DriverConfig
{
    /// <summary>
    /// Редактор пароля: ввод скрытыми символами с возможностью показать пароль; значение хранится зашифрованным
    /// </summary>
    class TShowPassword : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService LEditorService = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Without the editor service there is no host to show the dialog, so the value stays
            // as it is.
            if (LEditorService == null) return value;

            Form LForm = new Form { Text = "Пароль", ClientSize = new Size(300, 95), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
            // A null value is treated as an empty string before decrypting.
            TextBox LPassword = new TextBox { Location = new Point(12, 12), Width = 276, UseSystemPasswordChar = true, Text = TEncryptorDecryptor.Decrypt((string)value ?? "") };
            CheckBox LShow = new CheckBox { Text = "Показать пароль", Location = new Point(12, 40), AutoSize = true };
            // Checking the box turns masking off, and unchecking turns it back on.
            LShow.CheckedChanged += (s, e) => LPassword.UseSystemPasswordChar = !LShow.Checked;
            Button LOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 62) };
            Button LCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(213, 62) };
            LForm.Controls.AddRange(new Control[] { LPassword, LShow, LOk, LCancel });
            LForm.AcceptButton = LOk;
            LForm.CancelButton = LCancel;
            // Only OK encrypts the edited text and returns it; Cancel, Escape or closing the form
            // returns the original value.
            if (LEditorService.ShowDialog(LForm) == DialogResult.OK)
                return TEncryptorDecryptor.Encrypt(LPassword.Text);
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
