// Stand-in for the event log API of the maker's logging library: not the real library;
// it writes one line per call to standard error.
using System;

public static class TEventLog
{
    public static void AddDebugNode(string ASource, string AMessage, int ALevel)
    {
        Console.Error.WriteLine($"Debug{ALevel}\t{ASource}\t{AMessage}");
    }

    public static void AddCommonEventReg(string ASource, int ACode, string AMessage, string AExtra)
    {
        Console.Error.WriteLine($"Event{ACode}\t{ASource}\t{AMessage}\t{AExtra}");
    }
}
