/*
 * In-memory upgrade session pairing a firmware container and protocol settings with the states of
 * the devices being upgraded. Name and FirmwareContainer are fixed at construction.
 */
using System;
using System.Collections.Generic;
using CeUpgrader.Models;
using CeUpgraderCommon;

namespace CeUpgrader.Storage
{
    public class Session
    {
        public Guid Guid { get; set; }
        public string Name { get; }
        /// <summary>
        /// Read from the container on each access, so a null container makes this throw
        /// NullReferenceException.
        /// </summary>
        public string DeviceLibName => FirmwareContainer.Name;
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public int TotalBlocks { get; set; }
        /// <summary>
        /// Starts empty. Only this class can replace the list, but callers can still add to it.
        /// </summary>
        public List<DeviceState> Devices { get; private set; } = new List<DeviceState>();
        public SessionSettings Settings { get; set; } = new SessionSettings();
        public ProtocolSettings ProtocolSettings { get; set; } = new ProtocolSettings();
        public FirmwareContainer FirmwareContainer { get; }

        public Session(string sessionName, FirmwareContainer container, ProtocolSettings protocolSettings)
        {
            FirmwareContainer = container;
            ProtocolSettings = protocolSettings;
            Name = sessionName;
        }
    }
}
