using System;

namespace PelviNix
{
    public enum DebugMode
    {
        Debug
    }

    /// <summary>
    /// Helpers shared by the whole program, reached through using static PelviNix.Global.
    /// </summary>
    public static class Global
    {
        public static void Debug(DebugMode mode, string message)
        {
            Console.WriteLine(mode + ": " + message);
        }

        public static void Debug(Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
