/*
 * Creates a TTP_Listener whose four handlers print attach, query-remove, detach and power-mode
 * events to the console, then runs a form-less message loop so the listener receives window
 * messages.
 */
using System;
using System.Windows.Forms;
using Seldarel.TTP;

namespace PelviNix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            TTP_Listener listener = new TTP_Listener(
                (sender, e) => Console.WriteLine("TTP attached: " + e.PortName),
                (sender, e) => Console.WriteLine("TTP query remove"),
                (sender, e) => Console.WriteLine("TTP detached: " + e.PortName),
                (sender, e) => Console.WriteLine("Power mode: " + e.PowerMode));

            // Pumps the detector window's messages until the process is ended.
            Application.Run();
            // Keeps the listener reachable until the message loop returns, so its window is not
            // collected.
            GC.KeepAlive(listener);
        }
    }
}
