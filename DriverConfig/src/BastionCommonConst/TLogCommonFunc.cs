/*
 * Writes timestamped text lines to log files in the executing assembly's folder and archives a log
 * under a numbered name once it grows past 20 MB. WriteLog and WriteLog2 build the file name, call
 * CheckLogSize if the file exists, then append one line. The rename in CheckLogSize makes the
 * following append start a new file. Failures are never thrown. They go to the
 * DebugMes/WarningMes/ErrorMes helpers, which pass a severity and the calling method's name to
 * NDebugCommon.LogEvent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TelnoLio.Addons.NDebug.Common;

namespace BastionCommonConst
{
    internal static class TLogCommonFunc
    {
        /// <summary>
        /// Together with the multiplier below, the threshold is 20 * 1048576 = 20971520 bytes, and
        /// only a strictly longer file is archived.
        /// </summary>
        private static Int32 LogSizeLimit = 20;             // Мб
        private static Int32 LogSizeLimitMult = 1048576;
        public static string LogFileExt = ".log";

        // ошибки
        public static string LogFileWriteError = "Ошибка записи log-файла";

        /// <summary>
        /// Any failure, such as another process holding the file, is only reported through
        /// DebugMes, and the log stays in place and keeps growing.
        /// </summary>
        public static void CheckLogSize(string AFilename)
        {
            try
            {
                using (var f = new FileStream(AFilename, FileMode.Open))
                {
                    var MyLen = f.Length;
                    // Closed before the rename so this stream's own handle does not hold the file
                    // during File.Move.
                    f.Close();

                    if (MyLen > LogSizeLimitMult * LogSizeLimit)
                    {
                        var fileDir = Path.GetDirectoryName(AFilename);
                        // For a path with no directory part, nothing is archived.
                        if (fileDir != null)
                        {
                            // Counts every file in the log's folder and its subfolders whose name
                            // starts with the log's base name, including the live log itself. This
                            // count becomes the suffix number, e.g. with three matches the log
                            // becomes "name_00000003.log"; a number whose archive is still there is
                            // passed over.
                            var fileList = Directory.GetFiles(fileDir, Path.GetFileNameWithoutExtension(AFilename) + "*", SearchOption.AllDirectories);
                            var fileNo = fileList.Length;
                            string archive;
                            // The loop stops at the first suffix with no existing file, so an
                            // archive is never overwritten.
                            do
                                archive = Path.GetDirectoryName(AFilename) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(AFilename) + ( "_" + String.Format("{0:00000000}", fileNo++) + Path.GetExtension(AFilename) );
                            while (File.Exists(archive));
                            File.Move(AFilename, archive);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                TLogCommonFunc.DebugMes("Ошибка вычисления размера лога: Exception: " + E.Message);
            }
            return;
        }

        /// <summary>
        /// The log is named after AIniFileName and AIP, e.g. "cfg" with an empty AIP gives "cfg
        /// (нет IP).log". So every call without an address shares one file, and each line reads
        /// "time: ABeforeStr: AStr".
        /// </summary>
        public static void WriteLog(string AStr, string AIniFileName, string AIP = "",
                string ABeforeStr = "")
        {
            try
            {
                string exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (AIP == "") 
                    AIP = "нет IP";

                string FileName = AIniFileName + " (" + AIP + ")" + LogFileExt;
                
                if( exeFilePath != null)
                {
                    FileName = Path.Combine(exeFilePath, FileName);

                    // The size check runs before the writer opens the file, so an oversized log is
                    // renamed first and the append-mode StreamWriter then creates a fresh one.
                    if (File.Exists(FileName))
                        TLogCommonFunc.CheckLogSize(FileName);

                    using (StreamWriter sw = new StreamWriter(FileName, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + ": " + ABeforeStr + ": " + AStr);
                        sw.Close();
                    }
                }
            }
            catch (Exception E)
            {
                TLogCommonFunc.ErrorMes(LogFileWriteError + ": " + E.Message, AIniFileName);
            }
        }

        /// <summary>
        /// Same flow as WriteLog, but the file is just AIniFileName plus ".log" and the line holds
        /// only the timestamp and AStr.
        /// </summary>
        public static void WriteLog2(string AStr, string AIniFileName)
        {
            try
            {
                string exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string FileName = AIniFileName + LogFileExt;

                if( exeFilePath != null )
                {
                    FileName = Path.Combine(exeFilePath, FileName);

                    if (File.Exists(FileName))
                        TLogCommonFunc.CheckLogSize(FileName);

                    using (StreamWriter sw = new StreamWriter(FileName, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + ": " + AStr);
                    }
                }
            }
            catch (Exception E)
            {
                TLogCommonFunc.ErrorMes(LogFileWriteError + ": " + E.Message, AIniFileName);
            }
            return;
        }

        /// <summary>
        /// Сообщение отладки
        /// </summary>
        /// <param name="AMessage">Сообщение</param>
        public static void DebugMes(String AMessage, params object[] Args)
        {
            // Frame 1 is the caller of DebugMes, so the logged source is that caller's name, e.g.
            // "CheckLogSize".
            NDebugCommon.LogEvent(LogEventType.Info, (new StackTrace()).GetFrame(1).GetMethod().Name, AMessage, Args);
        }

        /// <summary>
        /// Сообщение предупреждения
        /// </summary>
        /// <param name="AMessage">Сообщение</param>
        public static void WarningMes(String AMessage, params object[] Args)
        {
            NDebugCommon.LogEvent(LogEventType.Warning, (new StackTrace()).GetFrame(1).GetMethod().Name, AMessage, Args);
        }

        /// <summary>
        /// Сообщение ошибки
        /// </summary>
        /// <param name="AMessage">Сообщение</param>
        public static void ErrorMes(String AMessage, params object[] Args)
        {
            NDebugCommon.LogEvent(LogEventType.Error, (new StackTrace()).GetFrame(1).GetMethod().Name, AMessage, Args);
        }
    }
}
