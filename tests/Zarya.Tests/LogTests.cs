/*
 * Tests the static Logs settings read from Settings.ini in the current folder, and
 * TLogCommonFunc's log writing and rotation. WithSettings gives each test a new folder and clears
 * the private fLoaded flag; without that, settings loaded by an earlier test would stay in force.
 * It returns the file's text after the action, so a test can see what Logs wrote back.
 */
using System;
using System.IO;
using System.Reflection;
using BastionCommonConst;
using Xunit;

namespace Zarya.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Runs AAction in a fresh folder with the given Settings.ini, Logs not yet loaded.
        /// </summary>
        static string WithSettings(string ASettings, Action AAction)
        {
            string LDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(LDir, "Settings.ini"), ASettings);
            string LOld = Environment.CurrentDirectory;
            Environment.CurrentDirectory = LDir;
            try
            {
                // With fLoaded cleared, the next Logs property read loads the new file.
                typeof(Logs).GetField("fLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                AAction();
            }
            finally
            {
                Environment.CurrentDirectory = LOld;
            }
            return File.ReadAllText(Path.Combine(LDir, "Settings.ini"));
        }

        [Fact]
        public void Logs_ReadSettingsIni_AndWriteTheLogNumberBack()
        {
            bool LDebug = false, LConsole = true;
            int LNo = 0;
            string LAfter = WithSettings("[LorroTia]\nConsole=False\nFile=False\nDebug=True\nChanges=False\nLogNo=4\n", () =>
            {
                LDebug = Logs.Debug;
                LConsole = Logs.Console;
                // Reading GetNewLogNo returns LogNo plus one, so 4 gives 5, and writes that number
                // back to the file.
                LNo = Logs.GetNewLogNo;
            });
            Assert.True(LDebug);
            Assert.False(LConsole);
            Assert.Equal(5, LNo);
            Assert.Contains("LogNo=5", LAfter);
        }

        [Fact]
        public void Logs_UnparsableValue_FallsBackToDefaultsAndRewritesThem()
        {
            bool LDebug = true;
            // An unreadable Debug value reads as false, and the default is written back in its
            // place.
            string LAfter = WithSettings("[LorroTia]\nConsole=True\nFile=False\nDebug=может быть\nChanges=False\nLogNo=0\n", () => LDebug = Logs.Debug);
            Assert.False(LDebug);
            Assert.Contains("Debug=False", LAfter);
        }

        [Fact]
        public void Logs_FileThatCannotBeWritten_IsReportedAndLoggingGoesOn()
        {
            string LBlocked = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorroTia.log");
            // A folder at the log file's path means the file cannot be opened for writing.
            Directory.CreateDirectory(LBlocked);
            try
            {
                WithSettings("[LorroTia]\nConsole=False\nFile=True\nDebug=False\nChanges=False\nLogNo=0\n", () =>
                {
                    Assert.True(Logs.File);
                    // Logging an error must not throw even though the file fails.
                    Logs.ErrorEvent("Нет связи с сервером");
                });
            }
            finally
            {
                // fFile is cleared so that later tests do not try to write to the file.
                typeof(Logs).GetField("fFile", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Directory.Delete(LBlocked);
            }
        }

        [Fact]
        public void TLogCommonFunc_WritesALine_AndRotatesALogPastTheLimit_PastTheArchivesThatRemain()
        {
            // The driver's copy and the configurator's.
            foreach (Type LType in new[] { typeof(TLogCommonFunc), Type.GetType("BastionCommonConst.TLogCommonFunc, DriverConfig") })
            {
                string LBase = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                string LLog = LBase + " (127.0.0.1).log";
                // A log one byte over 20 MiB triggers rotation on the next write.
                using (var LFile = new FileStream(LLog, FileMode.Create)) LFile.SetLength(20 * 1048576 + 1);
                // The first archive has been deleted, the second is still there.
                File.WriteAllText(LBase + " (127.0.0.1)_00000002.log", "");
                // The archive number goes past the highest one still present, so the full log
                // becomes _00000003 even though _00000001 is free; the new line starts a fresh
                // log.
                LType.GetMethod("WriteLog").Invoke(null, new object[] { "Связь восстановлена", LBase, "127.0.0.1", "Заря" });
                Assert.Equal(20 * 1048576 + 1, new FileInfo(LBase + " (127.0.0.1)_00000003.log").Length);
                Assert.EndsWith(": Заря: Связь восстановлена", File.ReadAllText(LLog).TrimEnd());
                foreach (string LFile in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(LBase) + "*"))
                    File.Delete(LFile);
            }
        }
    }
}
