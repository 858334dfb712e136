/*
 * Serial port parameters, defaulting to COM1, 9600 baud, no parity, 8 data bits and one stop bit.
 */
namespace CeUpgrChannelRS232;

using System.IO.Ports;
using CeUpgraderCommon;

public class RS232Settings : ConnectionLibSettings
{
    [Identifier]
    public string       PortName { get; set; } = "COM1";
    public int          BaudRate { get; set; } = 9600;
    public Parity       Parity   { get; set; }
    public int          DataBits { get; set; } = 8;
    
    public StopBits     StopBits { get; set; } =  StopBits.One;
} 
