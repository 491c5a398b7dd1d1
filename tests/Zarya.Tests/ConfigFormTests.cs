/*
 * Opens the configurator through TDriverConfig.Show on a fresh core from TUi, while a TUi.OnForm
 * hook acts on the modal windows it shows from a timer. The hook reads the main form's caption and
 * tree, or answers and closes each message box. Each test sets its hook before calling Show,
 * because Show blocks until the hook has closed the window.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DriverConfig;
using Xunit;

namespace Zarya.Tests
{
    public class ConfigFormTests
    {
        [Fact]
        public void Show_OpensTheDriverTreeFromTheDatabaseAndTemplate()
        {
            var LCore = TUi.NewCore();
            string LTitle = null, LRoot = null;
            int LChildren = -1;
            TUi.OnForm(f =>
            {
                // Returning false keeps the hook polling until the form is visible and its tree is
                // filled, so nothing reads an empty tree.
                if (!(f is ConfigForm LForm) || LForm.TreeView.Nodes.Count == 0) return false;
                TUi.Screenshot("configform");
                LTitle = LForm.Text;
                LRoot = LForm.TreeView.Nodes[0].Text;
                // Selecting the root's first child fills the list view with that node's children;
                // the seed database gives it two.
                LForm.TreeView.SelectedNode = LForm.TreeView.Nodes[0].Nodes[0];
                LChildren = LForm.ChildListView.Items.Count;
                LForm.Close();
                return true;
            });
            // Show blocks until the hook closes the form; 258 is the driver's own ID, the one
            // DriverTests checks against Info.DRIVERID.
            Assert.True(new TDriverConfig().Show(LCore, 258));
            Assert.Equal("Конфигуратор драйвера \"Заря\"", LTitle);
            Assert.Equal("Заря", LRoot);
            Assert.Equal(2, LChildren);
            // Once the form is closed, the core no longer reports a modal form.
            Assert.False(LCore.ModalForm);
        }
    

        [Fact]
        public void Show_MissingTemplateOrNoDatabase_SaysSoAndOpensNothing()
        {
            var LCore = TUi.NewCore();
            var LCaptions = new System.Collections.Generic.List<string>();
            TUi.OnForm(f =>
            {
                LCaptions.Add(f.GetType().Name + ":" + f.Text);
                f.DialogResult = DialogResult.OK;
                f.Close();
                // The hook stops after the second window, one for each failing Show call below.
                return LCaptions.Count == 2;
            });
            // ID 999 has no template, so Show shows one message and returns false.
            Assert.False(new TDriverConfig().Show(LCore, 999));
            // With the database marked disconnected, the known ID 258 fails too, with the second
            // message.
            LCore.DBConnected = false;
            Assert.False(new TDriverConfig().Show(LCore, 258));
            Assert.Equal(new[] { "Конфигуратор драйверов", "Внимание!" }, LCaptions.Select(c => c.Split(':')[1]));
        }

        [Fact]
        public void ShowMessage_ReturnsThePressedButton()
        {
            TUi.OnForm(f =>
            {
                f.DialogResult = DialogResult.No;
                return true;
            });
            // The button set is passed as a byte, and the pressed button comes back as a byte;
            // here it is No, as the hook set it.
            Assert.Equal((byte)DialogResult.No, new TDriverConfig().ShowMessage("Загрузить?", "Заря", 32, (byte)MessageBoxButtons.YesNo));
        }
    }
}
