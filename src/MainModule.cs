/*
 * Holds the opened USB device, its bulk endpoints and the text history.
 */
using LibUsbDotNet;

namespace AOA
{
    public class MainModule
    {
        public UsbDevice aoaDevice;
        public UsbEndpointWriter writer;
        public UsbEndpointReader reader;
        public string AOAHistory = "";
    }
}
