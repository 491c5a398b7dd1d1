// Stand-in for the maker's logging library (TelnoLio.Addons.NDebug.Common): not the real library;
// it writes one line per call to standard error.
using System;

namespace TelnoLio.Addons.NDebug.Common
{
    public enum LogEventType
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum NDebugColor
    {
        DEVL
    }

    public static class NDebugCommon
    {
        public static void LogEvent(LogEventType AType, string ASource, string AMessage, params object[] AArgs)
        {
            string LText = AArgs != null && AArgs.Length > 0 ? string.Format(AMessage, AArgs) : AMessage;
            Console.Error.WriteLine($"{AType}\t{ASource}\t{LText}");
        }

        public static void OutputDebugEvent(NDebugColor AColor, string AMessage, string ASource)
        {
            Console.Error.WriteLine($"{AColor}\t{ASource}\t{AMessage}");
        }
    }
}
