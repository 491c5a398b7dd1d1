using System;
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
        public static TBastionCore NewCore()
        {
            string LPath = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seed.xml"), LPath, true);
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
