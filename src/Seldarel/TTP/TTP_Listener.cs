/*
 * Keeps a list of serial port names for USB serial devices and turns the device-change and power
 * notifications of a hidden UsbDetector into per-port attach, detach and query-remove events. On
 * each arrival or removal, the code copies the list, rebuilds it from the registry through
 * fillTTPMap and GetPortNames, and compares old with new to find names that appeared or vanished.
 * The list is shared state: the port-map property returns the same instance that every refill
 * clears in place, and ReAdd appends to it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using PelviNix;
using static PelviNix.Global;

namespace Seldarel.TTP
{
    internal class TTP_Listener
    {
        public event TTPEventHandler TTPAttached;
        public event TTPEventHandler TTPQueryRemove;
        public event TTPEventHandler TTPDetached;
        public event PowerModeEventHandler PowerModeChanged;

        UsbDetector usbDetector;

        List<string> TTPList = new List<string>();

        public delegate void ttpListener_TTPEvent(object sender,TTP_EventArgs e);
        public delegate void ttpListener_PowerModeEvent(object sender,PowerMode_EventArgs e);

        /// <summary>
        /// Handlers are attached before the first scan, so an attach handler hears once about each
        /// port already present; an InvalidOperationException from those calls is only logged.
        /// </summary>
        public TTP_Listener(
            ttpListener_TTPEvent TTPDeviceAttachedEventMethod,
            ttpListener_TTPEvent TTPQueryRemoveEventMethod,
            ttpListener_TTPEvent TTPDeviceRemovedEventMethod,
            ttpListener_PowerModeEvent PowerModeEventMethod)
        {
            if (TTPDeviceAttachedEventMethod != null) TTPAttached += TTPDeviceAttachedEventMethod.Invoke;
            if (TTPQueryRemoveEventMethod != null) TTPQueryRemove += TTPQueryRemoveEventMethod.Invoke;
            if (TTPDeviceRemovedEventMethod != null) TTPDetached += TTPDeviceRemovedEventMethod.Invoke;
            if (PowerModeEventMethod != null) PowerModeChanged += PowerModeEventMethod.Invoke;

            usbDetector = new UsbDetector();
            usbDetector.DeviceArrived += usbDetector_DeviceArrived;
            usbDetector.DeviceRemoved += usbDetector_DeviceRemoved;
            usbDetector.QueryRemove += usbDetector_QueryRemove;
            usbDetector.PowerMessage += usbDetector_PowerMessage;
            
            fillTTPMap();

            try
            {
                if (TTPAttached != null)
                {
                    foreach (string portname in TTPList)
                        TTPAttached(this, new TTP_EventArgs(portname));
                }
            }
            catch(InvalidOperationException ex)
            {
               Debug(DebugMode.Debug, "TTP::TTP_Listener() : " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes no power handler, so power broadcasts never raise PowerModeChanged on an
        /// instance built this way.
        /// </summary>
        public TTP_Listener()
        {
            usbDetector = new UsbDetector();
            usbDetector.DeviceArrived += usbDetector_DeviceArrived;
            usbDetector.DeviceRemoved += usbDetector_DeviceRemoved;
            usbDetector.QueryRemove += usbDetector_QueryRemove;

            fillTTPMap();
        }

        /// <summary>
        /// The message names no port, so subscribers receive an empty port name.
        /// </summary>
        private void usbDetector_QueryRemove(object sender, UsbDetectorEventArgs e)
        {
            TTP_EventArgs args = new TTP_EventArgs("");

            if (TTPQueryRemove != null)
                TTPQueryRemove(this, args);
        }

        /// <summary>
        /// For example, with COM3 and COM5 listed before and only COM3 after the refill,
        /// TTPDetached is raised once, for COM5.
        /// </summary>
        private void usbDetector_DeviceRemoved(object sender, UsbDetectorEventArgs e)
        {
            // Copied before refilling, because fillTTPMap clears TTPList in place.
            List<string> oldListe = new List<string>(TTPList);
            fillTTPMap();                        

            foreach(string portname in oldListe)
            {
                if (!TTPList.Contains(portname))
                {
                    TTP_EventArgs args = new TTP_EventArgs(portname);

                    if (TTPDetached != null)
                        TTPDetached(this, args);
                }
            }
        }

        /// <summary>
        /// A name is reported only if it was absent before the refill, so {COM3} becoming {COM3,
        /// COM5} raises TTPAttached for COM5 alone. Any exception, from the scan or a subscriber,
        /// is discarded, and names later in the loop then go unreported.
        /// </summary>
        private void usbDetector_DeviceArrived(object sender, UsbDetectorEventArgs e)
        {
            try
            {
                List<string> oldListe = new List<string>(TTPList);
                fillTTPMap();

                foreach (string portname in TTPList)
                {
                    if (!oldListe.Contains(portname))
                    {
                        TTP_EventArgs args = new TTP_EventArgs(portname);

                        if (TTPAttached != null)
                            TTPAttached(this, args);
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// The flag is true only when LParam equals 1; any other value gives false.
        /// </summary>
        private void usbDetector_PowerMessage(object sender, UsbDetectorEventArgs e)
        {
            PowerMode_EventArgs args = new PowerMode_EventArgs(e.LParam == 1);

            if (PowerModeChanged != null)
                PowerModeChanged(this, args);
        }


        /// <summary>
        /// Returns the live list, not a copy, so its contents change on every device arrival or
        /// removal.
        /// </summary>
        public List<string> GetTTPPortMap
        {
            get { return TTPList; }
        }

        void fillTTPMap()
        {
            TTPList.Clear();

            string[] comList = GetPortNames();

            foreach (string portname in comList)
            {
                TTPList.Add(portname);
            }
        }

        /// <summary>
        /// The name stays only until the next refill clears the list; meanwhile it counts as known,
        /// so a matching arrival raises no TTPAttached.
        /// </summary>
        public void ReAdd(string portName)
        {
            TTPList.Add(portName);
        }

        /// <summary>
        /// Reads instance paths stored under value names "0" up to Count minus one and follows each
        /// to its Device Parameters key for PortName.
        /// </summary>
        static private string[] GetPortNames()
        {
            List<string> results = new List<string>();

            try
            {

                using (RegistryKey rk1 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\usbser\Enum"))
                {
                    if (rk1 == null)
                        return new string[0];

                    // A missing Count makes this cast throw; the catch below then returns an empty
                    // array, as for any failure, even if some ports were already read.
                    int count = (int)rk1.GetValue("Count");

                    if (count == 0)
                    {
                        return new string[0];
                    }

                    for (int i = 0; i < count; i++)
                    {
                        string instancePath = (string)rk1.GetValue(i.ToString());
                        using (RegistryKey deviceParameters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instancePath + @"\Device Parameters"))
                        {
                            // A device without the key or the value is skipped; the other ports stay.
                            object portName = deviceParameters?.GetValue("PortName");
                            if (portName == null)
                                continue;
                            results.Add(portName.ToString());
                        }
                    }

                    return results.ToArray();
                }
            }
            catch (Exception ex)
            {
                Debug(ex);
                return new string[0];
            }
        }


        }
    }
