/*
 * Holds log event names, a default log file name and a helper that returns the caller's method
 * name.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LorroTia
{
    public static class TLogConst {
        public const string DebugEvent = "DebugEvent";
        public const string WarningEvent = "WarningEvent";
        public const string ErrorEvent = "ErrorEvent";
        public const string WriteOnlyTXT = "WriteOnlyTXT";

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so frame 1 is the method that
        /// called it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod() {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }

        public static string LogFileName = "ZaryaLog";

    }

   
}
