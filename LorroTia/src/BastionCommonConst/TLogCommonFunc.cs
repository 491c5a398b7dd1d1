/*
 * Writes timestamped text logs next to the executing assembly and reports diagnostics through
 * NDebugCommon. TLogCommonFunc and Logs.WriteLog build a file name in the assembly's folder and
 * call CheckLogSize before each append, so a file above the size limit is first renamed to a
 * numbered archive; then one line is appended and the file is closed. Logs holds five settings
 * read lazily from Settings.ini: the first property read loads them, and a failed load writes the
 * current values back. DebugEvent and ErrorEvent send a message to the console channel, the file
 * or both, according to those flags.
 */
using BastionCommonConst;
using TelnoLio.Addons.NDebug.Common;
using Jaldevan.Bastion.Com;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BastionCommonConst
{
    internal static class TLogCommonFunc {
        /// <summary>
        /// Size limit in units of LogSizeLimitMult; together they give 20 * 1048576 = 20,971,520
        /// bytes (20 MiB), a product that still fits in an int.
        /// </summary>
        private static int LogSizeLimit = 20;
        private static int LogSizeLimitMult = 1048576;
        public static string LogFileExt = ".log";
        /// <summary>
        /// Prefix for every write-failure message passed to ErrorMes.
        /// </summary>
        public static string LogFileWriteError = "Ошибка записи log-файла";

        /// <summary>
        /// Renames AFilename to the first free numbered archive name once it exceeds the limit; a
        /// later append then starts a new file under the old name. Any failure, including a missing
        /// file or an open handle held elsewhere, is only reported through DebugMes.
        /// </summary>
        public static void CheckLogSize(string AFilename) {

            try {

                using (var fs = new FileStream(AFilename, FileMode.Open)) {
                    long FileSize = fs.Length;
                    // The handle is released before File.Move, because the rename cannot happen
                    // while this stream still holds the file open.
                    fs.Close();
                    // Strictly greater: a file of exactly 20 MiB is left in place.
                    if (FileSize > LogSizeLimitMult * LogSizeLimit) {
                        var LogPath = System.IO.Path.GetDirectoryName(AFilename);
                        if (LogPath != null)
                        {
                            // Counts every file starting with the log's base name in the folder
                            // and its subfolders, the current log included. Example: Zarya.log
                            // plus two archives gives 3, so the log becomes Zarya_00000003.log;
                            // a number whose archive is still there is passed over.
                            var filesInLog = Directory.GetFiles(LogPath, System.IO.Path.GetFileNameWithoutExtension(AFilename) + "*", SearchOption.AllDirectories);
                            var archiveNo = filesInLog.Length;
                            string archive;
                            // archiveNo is incremented after each formatting, so each pass tries
                            // the next eight-digit number until one is free. For example, 3 and
                            // then 4 are tried if _00000003 already exists.
                            do
                                archive = System.IO.Path.GetDirectoryName(AFilename) + System.IO.Path.DirectorySeparatorChar
                                                 + System.IO.Path.GetFileNameWithoutExtension(AFilename) + String.Format("_{0:00000000}", archiveNo++) + System.IO.Path.GetExtension(AFilename);
                            while (File.Exists(archive));
                            File.Move(AFilename, archive);
                        }
                    }
                }
            } catch (Exception e) {
                DebugMes("Ошибка вычисления размера лога: Exception: " + e.Message);
            }
        }


        /// <summary>
        /// Appends "&lt;now&gt;: &lt;ABeforeStr&gt;: &lt;AStr&gt;" to "&lt;AIniFileName&gt;
        /// (&lt;AIP&gt;).log" in the assembly's folder. An empty AIP is replaced by a fixed
        /// placeholder, so logs for different IPs go to separate files. The timestamp uses the
        /// current culture's default format.
        /// </summary>
        public static void WriteLog(string AStr, string AIniFileName, string AIP = "", string ABeforeStr = "") {

            try {

                // The log folder is the folder of the loaded assembly, not the working directory.
                string LogFileName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (AIP == "")
                    AIP = "нет IP";

                string FileName = AIniFileName + " (" + AIP + ")" + LogFileExt;

                if (LogFileName != null) {
                    FileName = System.IO.Path.Combine(LogFileName, FileName);
                    // The size check runs only for an existing file; a new file is created by the
                    // StreamWriter below in append mode.
                    if (File.Exists(FileName))
                        CheckLogSize(FileName);
                    using (StreamWriter sw = new StreamWriter(FileName, true)) {
                        sw.WriteLine(DateTime.Now.ToString() + ": " + ABeforeStr + ": " + AStr);
                        sw.Close();
                    }
                }
            } catch (Exception e) {
                // AIniFileName is passed as a format argument; the message holds no placeholder,
                // so it has no effect on the text.
                ErrorMes(LogFileWriteError + ": " + e.Message, AIniFileName);
            }
        }


        /// <summary>
        /// Same as WriteLog but with no IP in the file name and no prefix part, so the line is
        /// "&lt;now&gt;: &lt;AStr&gt;" in "&lt;AIniFileName&gt;.log".
        /// </summary>
        public static void WriteLog2(string AStr, string AIniFileName) {

            try {

                string LogFileName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string FileName = AIniFileName + LogFileExt;

                if (LogFileName != null) {
                    FileName = System.IO.Path.Combine(LogFileName, FileName);
                    if (File.Exists(FileName))
                        CheckLogSize(FileName);
                    using (StreamWriter sw = new StreamWriter(FileName, true)) {
                        sw.WriteLine(DateTime.Now.ToString() + ": " + AStr);
                        sw.Close();
                    }
                }
            } catch (Exception e) {
                ErrorMes(LogFileWriteError + ": " + e.Message, AIniFileName);
            }
        }


        /// <summary>
        /// Frame 1 of a new stack trace is the method that called DebugMes, and its name becomes
        /// the event source. WarningMes and ErrorMes below work the same way and differ only in the
        /// event type.
        /// </summary>
        public static void DebugMes(string AMessage, params object[] Args) => NDebugCommon.LogEvent(LogEventType.Debug, new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name, AMessage, Args);

        public static void WarningMes(string AMessage, params object[] Args) => NDebugCommon.LogEvent(LogEventType.Warning, new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name, AMessage, Args);

        public static void ErrorMes(string AMessage, params object[] Args) => NDebugCommon.LogEvent(LogEventType.Error, new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name, AMessage, Args);

    }


    //Предназначен для записи служебных файлов
    internal static class Logs {
        /// <summary>
        /// False until Load succeeds or LoadDefaults runs. Each property getter checks it to decide
        /// whether Settings.ini must be read.
        /// </summary>
        static bool fLoaded;

        static bool fConsole;
        static bool fFile;
        static bool fDebug;
        static bool fChanges;
        /// <summary>
        /// Counter handed out by GetNewLogNo and stored under the LogNo key.
        /// </summary>
        static int fLogNo;

        /// <summary>
        /// LoadDefaults also sets fLoaded, so it is reset afterwards. The fields then hold defaults
        /// (console on, everything else off), but the first property read still goes to
        /// Settings.ini.
        /// </summary>
        static Logs() {
            LoadDefaults();
            fLoaded = false;
        }


        /// <summary>
        /// If Load fails, Save writes the values now in the fields back to Settings.ini. File,
        /// Debug and Changes below follow the same pattern.
        /// </summary>
        public static bool Console {
            get {
                if (!fLoaded)
                    if (!Load())
                        Save();
                return fConsole;
            }
        }

        public static bool File {
            get {
                if (!fLoaded)
                    if (!Load())
                        Save();
                return fFile;
            }
        }

        public static bool Debug {
            get {
                if (!fLoaded)
                    if (!Load())
                        Save();
                return fDebug;
            }
        }


        public static bool Changes {
            get {
                if (!fLoaded)
                    if (!Load())
                        Save();
                return fChanges;
            }
        }

        /// <summary>
        /// Every read advances the counter and persists it immediately. With a fresh LogNo of 0,
        /// the first read returns 1 and stores 1. If Save fails, the counter is reset to 0 and 0 is
        /// returned.
        /// </summary>
        public static int GetNewLogNo {
            get {
                if (!fLoaded)
                    Load();
                fLogNo += 1;
                Save();

                return fLogNo;
            }
        }


        /// <summary>
        /// Returns true only when all five keys were read and converted. Booleans are parsed with
        /// Convert.ToBoolean, so both "true" and the "True" written by Save are accepted. A value
        /// that cannot be converted throws into the catch, which restores the defaults.
        /// </summary>
        static bool Load() {
            bool result = false;
            try {
                var ini = new IniFile("Settings.ini");
                // Missing keys are written with the defaults before reading, so an incomplete file
                // is completed rather than rejected.
                if (!ini.KeyExists("Console"))
                    ini.Write("Console", "true");

                if (!ini.KeyExists("File"))
                    ini.Write("File", "false");

                if (!ini.KeyExists("Debug"))
                    ini.Write("Debug", "false");

                if (!ini.KeyExists("Changes"))
                    ini.Write("Changes", "false");

                if (!ini.KeyExists("LogNo"))
                    ini.Write("LogNo", "0");
                // The file is opened a second time after the writes above, so the read sees the
                // keys that were just added.
                if (System.IO.File.Exists("Settings.ini")) {
                    ini = new IniFile("Settings.ini");
                    if ((ini.KeyExists("Console")) && (ini.KeyExists("File")) && (ini.KeyExists("Debug")) && (ini.KeyExists("Changes")) && (ini.KeyExists("LogNo"))) {
                        fConsole = Convert.ToBoolean(ini.Read("Console"));
                        fFile = Convert.ToBoolean(ini.Read("File"));
                        fDebug = Convert.ToBoolean(ini.Read("Debug"));
                        fChanges = Convert.ToBoolean(ini.Read("Changes"));
                        fLogNo = Convert.ToInt32(ini.Read("LogNo"));
                        fLoaded = true;
                        result = true;
                    }
                } else {
                    // No file: defaults are used and fLoaded becomes true, so later reads do not
                    // retry loading.
                    LoadDefaults();
                }
                return result;
            } catch (Exception e) {
                // Defaults also set fLoaded, so after a failed load the settings stay at defaults
                // for the rest of the process.
                LoadDefaults();
                NDebugCommon.LogEvent(LogEventType.Error, "ElsDrv.Dll", "GlobalVars.Load: {0} source: {1}", e.Message, e.Source);
                return false;
            }
        }

        static void LoadDefaults() {
            fConsole = true;
            fFile = false;
            fDebug = false;
            fChanges = false;
            fLogNo = 0;
            fLoaded = true;
        }

        /// <summary>
        /// Writes all five keys with bool.ToString/int.ToString, so booleans are stored as
        /// "True"/"False".
        /// </summary>
        static void Save() {
            try {
                var ini = new IniFile("Settings.ini");
                ini.Write("Console", fConsole.ToString());
                ini.Write("File", fFile.ToString());
                ini.Write("Debug", fDebug.ToString());
                ini.Write("Changes", fChanges.ToString());
                ini.Write("LogNo", fLogNo.ToString());
            } catch (Exception e) {
                fLogNo = 0;
                NDebugCommon.LogEvent(LogEventType.Error, "ElsDrv.Dll", "GlobalVars.Save: {0} source: {1}", e.Message, e.Source);
            }
        }


        /// <summary>/форматирует и выводит в консоль сообщение для отладки
        /// Параметры (AMessage, Args)
        /// </summary>
        public static void DebugEvent(string AMessage, params object[] Args) {
            // The flags are read from the fields directly, without triggering Load, so they hold
            // the static constructor's defaults until some property getter has loaded
            // Settings.ini.
            if (fConsole)
                NDebugCommon.LogEvent(LogEventType.Debug, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, AMessage, Args);

            if (fFile) {
                try {
                    var Proc = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                    // The formatted text is prefixed with the assembly name and written to the
                    // file named after the assembly, that is "<assembly name>.log". A format
                    // string that does not match Args throws FormatException, which the catch
                    // reports.
                    AMessage = Proc + " : " + string.Format(AMessage, Args);
                    WriteLog(Proc, AMessage);
                } catch (Exception e) {
                    NDebugCommon.LogEvent(LogEventType.Error, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, "Logs.DebugEvent - Exception: " + e.Message + "\n source: " + e.Source + ")");
                }
            }
        }

        /// <summary>
        /// Like DebugEvent but logged as Error, and the text written to the file has no
        /// assembly-name prefix.
        /// </summary>
        public static void ErrorEvent(string AMessage, params object[] Args) {
            if (fConsole)
                NDebugCommon.LogEvent(LogEventType.Error, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, AMessage, Args);

            if (fFile) {
                try {
                    AMessage = string.Format(AMessage, Args);
                    var Proc = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                    WriteLog(Proc, AMessage);
                } catch (Exception e) {
                    NDebugCommon.LogEvent(LogEventType.Error, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, "Logs.DebugEvent - Exception: " + e.Message + "\n source: " + e.Source + ")");
                }
            }
        }

        /// <summary>
        /// Appends "&lt;yyyy/MM/dd HH:mm:ss.fff&gt;: &lt;AStr&gt;" to "&lt;ALogFileName&gt;.log" in
        /// the assembly's folder. The "/" in the format is the current culture's date separator.
        /// </summary>
        public static void WriteLog(string ALogFileName, string AStr) {
            try {

                string LogFileName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string FileName = ALogFileName + TLogCommonFunc.LogFileExt;

                if (LogFileName != null) {
                    FileName = System.IO.Path.Combine(LogFileName, FileName);
                    if (System.IO.File.Exists(FileName))
                        TLogCommonFunc.CheckLogSize(FileName);
                    using (StreamWriter sw = new StreamWriter(FileName, true)) {
                        sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + ": " + AStr);
                        sw.Close();
                    }
                }
            } catch (Exception e) {
                // Reported without DebugEvent, which would write to this same file again.
                TLogCommonFunc.ErrorMes(TLogCommonFunc.LogFileWriteError + ": " + e.Message);
            }
        }
    }
   
}
