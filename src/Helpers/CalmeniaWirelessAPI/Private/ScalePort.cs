/*
 * Internal holder that pairs a serial port with an IP string, a data string and a boolean flag.
 */
using System.IO.Ports;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI.Private
{
    internal class ScalePort
    {
        public bool flag { get; set; }

        public string Data { get; set; }

        public string Ip { get; set; }

        public SerialPort Port { get; set; }
    }
}
