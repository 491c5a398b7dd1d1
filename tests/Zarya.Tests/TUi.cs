using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bastion.Core;

namespace Zarya.Tests
{
    /// <summary>
    /// Helpers for the tests: a fresh copy of the seed database, and a hook that acts on the
    /// windows the code opens modally.
    /// </summary>
    static class TUi
    {
        public static TBastionCore NewCore(string ADatabase = "Seed.xml")
        {
            string LPath = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADatabase), LPath, true);
            return new TBastionCore(new TDeviceManager(LPath));
        }

        static Timer FTimer;

        /// <summary>
        /// Calls AAction on the UI thread for every open form until it returns true for one, or
        /// until the next call.
        /// </summary>
        public static void OnForm(Func<Form, bool> AAction)
        {
            FTimer?.Stop();
            Timer LTimer = FTimer = new Timer { Interval = 300 };
            LTimer.Tick += (s, e) =>
            {
                foreach (Form LForm in Application.OpenForms.Cast<Form>().ToList())
                    if (LForm.Visible && AAction(LForm))
                    {
                        LTimer.Stop();
                        return;
                    }
            };
            LTimer.Start();
        }

        /// <summary>
        /// Opens the configurator on ACore as the driver does, runs AScript on it once its tree is
        /// there, then closes it; every other window is answered with the next of AAnswers (OK when
        /// none is left) and its caption goes into the returned list, unless ADialog takes it.
        /// </summary>
        public static List<string> InConfigurator(Bastion.Core.TBastionCore ACore, Action<DriverConfig.ConfigForm> AScript, Func<Form, bool> ADialog = null, int ADrvID = 258, params DialogResult[] AAnswers)
        {
            var LAnswers = new Queue<DialogResult>(AAnswers);
            var LCaptions = new List<string>();
            bool LStarted = false;
            Exception LFailure = null;
            OnForm(f =>
            {
                if (f is DriverConfig.ConfigForm LForm)
                {
                    if (LStarted || LForm.TreeView.Nodes.Count == 0) return false;
                    LStarted = true;
                    // Run from the message queue, not inside the tick, so the timer answers the
                    // dialogs that the script opens; the configurator has the input focus, as a
                    // window manager gives it.
                    LForm.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            Activate(LForm);
                            AScript(LForm);
                        }
                        catch (Exception ex)
                        {
                            LFailure = ex;
                        }
                        LForm.Close();
                    }));
                    return false;
                }
                // The wait forms close themselves when their work is done.
                if (f.GetType().Name.EndsWith("WaitForm") || ADialog != null && ADialog(f)) return false;
                LCaptions.Add(f.Text);
                f.DialogResult = LAnswers.Count > 0 ? LAnswers.Dequeue() : DialogResult.OK;
                return false;
            });
            new DriverConfig.TDriverConfig().Show(ACore, ADrvID);
            if (LFailure != null) throw new Exception("In the configurator: " + LFailure.Message, LFailure);
            return LCaptions;
        }

        /// <summary>
        /// Calls a member that the window code keeps to itself, as the event behind it would.
        /// </summary>
        public static object Call<T>(T ATarget, string AMethod, params object[] AArgs) =>
            typeof(T).GetMethod(AMethod, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ATarget, AArgs);

        public static void Click(Control AButton) => Call(AButton, "OnClick", EventArgs.Empty);

        [System.Runtime.InteropServices.DllImport("libX11")]
        static extern int XSetInputFocus(IntPtr ADisplay, IntPtr AWindow, int ARevertTo, IntPtr ATime);

        /// <summary>
        /// Under Xvfb there is no window manager, so no window is ever active; some messages take
        /// the active window's caption. This gives AForm the input focus.
        /// </summary>
        static void Activate(Form AForm)
        {
            var LAssembly = typeof(Form).Assembly;
            object LHwnd = LAssembly.GetType("System.Windows.Forms.Hwnd").GetMethod("ObjectFromHandle").Invoke(null, new object[] { AForm.Handle });
            IntPtr LWindow = (IntPtr)LHwnd.GetType().GetField("whole_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(LHwnd);
            var LDisplay = (IntPtr)LAssembly.GetType("System.Windows.Forms.XplatUIX11").GetProperty("Display", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            XSetInputFocus(LDisplay, LWindow, 1, IntPtr.Zero);
        }

        /// <summary>
        /// The configurator asks for a file on a thread of its own and waits for it there; this
        /// answers the next file dialog with APath (a folder dialog with the folder it starts in)
        /// from another thread.
        /// </summary>
        public static void FileDialog(string APath)
        {
            new System.Threading.Thread(() =>
            {
                for (;;)
                {
                    System.Threading.Thread.Sleep(100);
                    Form LDialog;
                    try
                    {
                        LDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible);
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    if (LDialog == null) continue;
                    LDialog.Invoke((Action)(() =>
                    {
                        ComboBox LName = LDialog.Controls.OfType<ComboBox>().SingleOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                        if (LName != null) LName.Text = APath;
                        Click((Control)LDialog.AcceptButton);
                    }));
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        public static T Find<T>(Control AForm, string AName) where T : Control => (T)AForm.Controls.Find(AName, true)[0];

        public static ToolStripItem Tool(Control AForm, string AName) => Find<ToolStrip>(AForm, "ToolStrip").Items[AName];

        /// <summary>
        /// Selects the tree node at APath (names from the root, joined with '\').
        /// </summary>
        public static TreeNode Select(DriverConfig.ConfigForm AForm, string APath)
        {
            TreeNode LNode = AForm.TreeView.Nodes.Cast<TreeNode>().SelectMany(All).First(n => n.FullPath == APath);
            AForm.TreeView.SelectedNode = LNode;
            return LNode;
        }

        public static IEnumerable<TreeNode> All(TreeNode ANode) => new[] { ANode }.Concat(ANode.Nodes.Cast<TreeNode>().SelectMany(All));

        /// <summary>
        /// With ZARYA_SCREENSHOTS set, saves the screen there; the windows keep painting meanwhile.
        /// </summary>
        public static void Screenshot(string AName)
        {
            if (!(Environment.GetEnvironmentVariable("ZARYA_SCREENSHOTS") is string LDir)) return;
            for (DateTime LUntil = DateTime.Now.AddSeconds(1); DateTime.Now < LUntil;) Application.DoEvents();
            var LImport = System.Diagnostics.Process.Start("import", $"-window root {Path.Combine(LDir, AName)}.png");
            while (!LImport.HasExited) Application.DoEvents();
        }
    }
}
