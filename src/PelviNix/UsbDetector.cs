using PelviNix;

namespace PelviNix
{
    /// <summary>
    /// Handler signature for notifications raised by UsbDetector.
    /// </summary>
    public delegate void UsbDetectorEventHandler(object sender, UsbDetectorEventArgs e);
}
