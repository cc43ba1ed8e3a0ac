// Stand-in for the board's Microsoft.SPOT runtime (.NET Micro Framework): the members that this
// program calls, doing their work on this machine.
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        // The debug output goes to standard error.
        public static void Print(string text)
        {
            Console.Error.WriteLine(text);
        }
    }

    public static class Utility
    {
        // The time since the program started.
        public static TimeSpan GetMachineTime()
        {
            return DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
        }
    }

    public static class ResourceUtility
    {
        // Looks the resource up by the enum's name.
        public static object GetObject(ResourceManager rm, Enum id)
        {
            return rm.GetObject(id.ToString());
        }
    }
}
