/*
 * Static logging front end for this assembly. Only ErrorEvent forwards a message and its format
 * arguments to NDebugCommon.LogEvent, tagged with the assembly name. DebugEvent, InfoEvent and
 * WarningEvent take the same arguments but have empty bodies.
 */
using System.Reflection;
using TelnoLio.Addons.NDebug.Common;

namespace QuaviRen
{
    public static class Logs
    {
        private static readonly string Name = Assembly.GetExecutingAssembly().GetName().Name;
        public static bool Debug { get; set; } = false;

        public static void DebugEvent(string AMessage, params object[] Args)
        {
        }
        public static void InfoEvent(string AMessage, params object[] Args)
        {
        }
        public static void WarningEvent(string AMessage, params object[] Args)
        {
        }
        public static void ErrorEvent(string AMessage, params object[] Args)
        {
            NDebugCommon.LogEvent(LogEventType.Error, Name, AMessage, Args);
        }
    }
}
