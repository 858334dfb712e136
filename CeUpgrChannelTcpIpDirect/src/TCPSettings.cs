using CeUpgraderCommon;
using System;

namespace CeUpgrChannelTcpIpDirect
{
    /// <summary>
    /// Both fields are marked as identifiers; the defaults point at the local machine.
    /// </summary>
    [Serializable]
    public class TCPSettings : ConnectionLibSettings
    {
        [Identifier]
        public string IP { get; set; } = "127.0.0.1";

        [Identifier]
        public int Port { get; set; } = 5555;
    }
}
