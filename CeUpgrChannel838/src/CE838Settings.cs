/*
 * Settings for this channel: the TCP host and port, and the device type that decides how frames
 * are built.
 */
using CeUpgraderCommon;

namespace CeUpgrChannel838
{
    /// <summary>
    /// Each value is the leading byte that marks that device type in a frame.
    /// </summary>
    public enum DeviceType
    {
        Meter = 0x00,
        Coordinator = 0x41,
        NCP = 0x45,
        M1  = 0x46

    }

    public class CE838Settings : ConnectionLibSettings
    {

        [Identifier]   
        public string IP { get; set; } = "127.0.0.1";

        public int Port { get; set; } = 5203;

        public DeviceType WorkWith { get; set; } = DeviceType.Coordinator;

    }
}
