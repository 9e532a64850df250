using System;

namespace Seldarel.TTP
{
    public delegate void TTPEventHandler(object sender, TTP_EventArgs e);
    public delegate void PowerModeEventHandler(object sender, PowerMode_EventArgs e);

    /// <summary>
    /// Names the COM port of the TTP that an event is about.
    /// </summary>
    public class TTP_EventArgs : EventArgs
    {
        public TTP_EventArgs(string portName)
        {
            PortName = portName;
        }

        public string PortName { get; }
    }

    /// <summary>
    /// Carries the power mode that TTP_Listener reads from a power message.
    /// </summary>
    public class PowerMode_EventArgs : EventArgs
    {
        public PowerMode_EventArgs(bool powerMode)
        {
            PowerMode = powerMode;
        }

        public bool PowerMode { get; }
    }
}
