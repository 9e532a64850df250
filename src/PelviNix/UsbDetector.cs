using System;
using System.Windows.Forms;
using PelviNix;

namespace PelviNix
{
    /// <summary>
    /// Handler signature for notifications raised by UsbDetector.
    /// </summary>
    public delegate void UsbDetectorEventHandler(object sender, UsbDetectorEventArgs e);

    /// <summary>
    /// Hidden top-level window that raises events for the device and power messages that
    /// Windows broadcasts to every top-level window.
    /// </summary>
    public class UsbDetector : NativeWindow
    {
        const int WM_POWERBROADCAST = 0x0218;
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEQUERYREMOVE = 0x8001;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public event UsbDetectorEventHandler DeviceArrived;
        public event UsbDetectorEventHandler DeviceRemoved;
        public event UsbDetectorEventHandler QueryRemove;
        public event UsbDetectorEventHandler PowerMessage;

        public UsbDetector()
        {
            // Mono refuses a window without a caption.
            CreateHandle(new CreateParams { Caption = "UsbDetector" });
        }

        protected override void WndProc(ref Message m)
        {
            UsbDetectorEventHandler handler = null;

            if (m.Msg == WM_POWERBROADCAST)
                handler = PowerMessage;
            else if (m.Msg == WM_DEVICECHANGE)
            {
                switch (m.WParam.ToInt64())
                {
                    case DBT_DEVICEARRIVAL: handler = DeviceArrived; break;
                    case DBT_DEVICEQUERYREMOVE: handler = QueryRemove; break;
                    case DBT_DEVICEREMOVECOMPLETE: handler = DeviceRemoved; break;
                }
            }

            if (handler != null)
                handler(this, new UsbDetectorEventArgs(m.LParam));

            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Carries the LParam of the message that raised the event.
    /// </summary>
    public class UsbDetectorEventArgs : EventArgs
    {
        public UsbDetectorEventArgs(IntPtr lParam)
        {
            LParam = lParam.ToInt64();
        }

        public long LParam { get; }
    }
}
