/*
 * Serial line settings for the CE901 channel: COM1, 9600 baud, 8 data bits, one stop bit by
 * default, with PortName marked as the identifier.
 */
using System.IO.Ports;
using CeUpgraderCommon;
namespace CeUpgrChannelCE901
{
    public class CE901Settings : ConnectionLibSettings
    {
        [Identifier]
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
    }
}
