/*
 * Exercises TTP_Listener without hardware: ListPorts writes a fake usbser port list into the
 * registry, NewListener records every event in lists, and Send feeds crafted window messages
 * straight into the private WndProc of the listener's UsbDetector. Each test calls ListPorts
 * before creating its listener, because construction reads the list at once and raises one attach
 * event per port; the tests then assert on the recorded lists and GetTTPPortMap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PelviNix;
using Seldarel.TTP;
using Xunit;

namespace PelviNix.Tests
{
    /// <summary>
    /// One class, so the tests that share the process's registry run one after another.
    /// </summary>
    public class TTP_ListenerTests
    {
        /// <summary>
        /// Windows message numbers, passed as msg in Send.
        /// </summary>
        const int WM_POWERBROADCAST = 0x0218;
        const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Device-change event codes, passed as wParam alongside WM_DEVICECHANGE.
        /// </summary>
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEQUERYREMOVE = 0x8001;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// xUnit makes a new class instance per test, so these lists start empty in every test.
        /// </summary>
        readonly List<string> attached = new List<string>();
        readonly List<string> queryRemoved = new List<string>();
        readonly List<string> detached = new List<string>();
        readonly List<bool> power = new List<bool>();

        /// <summary>
        /// Lists the ports as Windows does; a null port is listed without its Device Parameters key.
        /// </summary>
        static void ListPorts(params string[] ports)
        {
            // Clears the previous layout first, so no earlier instances remain; false keeps the
            // first call from throwing when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet", false);
            using (RegistryKey list = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\usbser\Enum"))
            {
                // Count is followed by values named "0", "1" and so on, each naming an instance
                // path; ListPorts("COM1", "COM2") writes Count 2 plus values "0" and "1".
                list.SetValue("Count", ports.Length);
                for (int i = 0; i < ports.Length; i++)
                {
                    // The index as the last segment keeps each instance path distinct.
                    string instance = @"USB\VID_2341&PID_0043\" + i;
                    list.SetValue(i.ToString(), instance);
                    if (ports[i] != null)
                        using (RegistryKey parameters = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters"))
                            parameters.SetValue("PortName", ports[i]);
                }
            }
        }

        /// <summary>
        /// Hands a message to the listener's UsbDetector as Windows would.
        /// </summary>
        static void Send(TTP_Listener listener, int msg, int wParam, int lParam = 0)
        {
            // GetField returns null if the field is absent, and GetValue then throws.
            UsbDetector detector = (UsbDetector)typeof(TTP_Listener)
                .GetField("usbDetector", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listener);
            // Addresses the message to the detector's own handle; lParam stays 0 unless a power
            // test sets it.
            object[] args = { Message.Create(detector.Handle, msg, (IntPtr)wParam, (IntPtr)lParam) };
            // Calling WndProc directly handles the message synchronously on the test thread, with
            // no message loop.
            typeof(UsbDetector).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(detector, args);
        }

        TTP_Listener NewListener()
        {
            return new TTP_Listener(
                (sender, e) => attached.Add(e.PortName),
                (sender, e) => queryRemoved.Add(e.PortName),
                (sender, e) => detached.Add(e.PortName),
                (sender, e) => power.Add(e.PowerMode));
        }

        [Fact]
        public void ReportsPortsAsDevicesComeAndGo()
        {
            ListPorts("COM1", "COM2");
            TTP_Listener listener = NewListener();
            Assert.Equal(new[] { "COM1", "COM2" }, attached);

            ListPorts("COM1", "COM2", "COM3");
            // Arrival re-reads the list and raises attached only for the new COM3.
            Send(listener, WM_DEVICECHANGE, DBT_DEVICEARRIVAL);
            Assert.Equal(new[] { "COM1", "COM2", "COM3" }, attached);

            Send(listener, WM_DEVICECHANGE, DBT_DEVICEQUERYREMOVE);
            // Query-remove raises one event with an empty port name.
            Assert.Equal(new[] { "" }, queryRemoved);

            ListPorts("COM2");
            // Remove-complete raises detached for each port no longer listed, COM1 then COM3,
            // leaving only COM2 in the map.
            Send(listener, WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE);
            Assert.Equal(new[] { "COM1", "COM3" }, detached);
            Assert.Equal(new[] { "COM2" }, listener.GetTTPPortMap);
            Assert.Equal(3, attached.Count);
            Assert.Single(queryRemoved);
        }

        [Fact]
        public void PowerMessageIsTrueOnlyForLParamOne()
        {
            ListPorts("COM1");
            TTP_Listener listener = NewListener();
            // lParam 1 gives true; lParam 2 gives false.
            Send(listener, WM_POWERBROADCAST, 0, 1);
            Send(listener, WM_POWERBROADCAST, 0, 2);
            Assert.Equal(new[] { true, false }, power);

            // The parameterless form fills the map but subscribes to no power messages.
            TTP_Listener plain = new TTP_Listener();
            plain.PowerModeChanged += (sender, e) => power.Add(e.PowerMode);
            Send(plain, WM_POWERBROADCAST, 0, 1);
            Assert.Equal(new[] { "COM1" }, plain.GetTTPPortMap);
            // Still two entries, so the handler added to plain never ran.
            Assert.Equal(2, power.Count);
        }

        [Fact]
        public void ReAddedPortLastsUntilTheNextRefill()
        {
            ListPorts("COM1");
            TTP_Listener listener = NewListener();
            // ReAdd puts COM9 in the map with no registry entry behind it.
            listener.ReAdd("COM9");
            Assert.Equal(new[] { "COM1", "COM9" }, listener.GetTTPPortMap);

            Send(listener, WM_DEVICECHANGE, DBT_DEVICEARRIVAL);
            // The refill on arrival rebuilds the map from the registry and drops COM9.
            Assert.Equal(new[] { "COM1" }, listener.GetTTPPortMap);
        }

        [Fact]
        public void UnreadableRegistryLeavesMapEmpty()
        {
            // One listed instance without Device Parameters drops only its own port.
            ListPorts("COM1", null, "COM2");
            TTP_Listener listener = NewListener();
            // The middle instance has no PortName, so only COM1 and COM2 attach.
            Assert.Equal(new[] { "COM1", "COM2" }, attached);

            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet");
            // With the list gone, the arrival leaves the map empty rather than throwing out of
            // WndProc.
            Send(listener, WM_DEVICECHANGE, DBT_DEVICEARRIVAL);
            Assert.Empty(listener.GetTTPPortMap);
        }
    }
}
