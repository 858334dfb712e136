/*
 * Stored form of a session, keyed by Guid: name, firmware, device library, settings, device states
 * and protocol settings. DataContext maps each member except IsActive, which holds runtime state
 * only.
 */
using System;
using System.Collections.Generic;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Storage;

namespace CeUpgrader.Models
{
    public class SessionStoreModel
    {
        public string Name { get; set; } = string.Empty;
        
        public string FirmwareName { get; set; } = string.Empty;
        
        public string DeviceLibName { get; set; } = string.Empty;

        public SessionSettings SessionSettings { get; set; } = new SessionSettings();


         public ICollection<DeviceState> DeviceStates { get; set; } = new List<DeviceState>();
        
        public string ProtocolSettings { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the UTC time at creation; the Session constructor replaces it with the
        /// session's own date.
        /// </summary>
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        
        public SessionStoreModel()
        {
        }

        public SessionStoreModel(Session session) 
        {
            this.Guid = session.Guid;
            FirmwareName = session.FirmwareContainer.JsonFirmwareName;
            this.SessionSettings = session.Settings;
            DeviceStates = session.Devices;
            DeviceLibName = session.DeviceLibName;
            // Protocol settings are kept as the string that SettingsProvider produces.
            ProtocolSettings = SettingsProvider.SerializeSettings(session.ProtocolSettings);
            CreationDate = session.CreationDate;
            Name = session.Name;
        }

        /// <summary>
        /// Primary key in DataContext; SessionSettings.SessionGuid refers to it.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Прошивка на данный момент активна
        /// </summary>
        public bool IsActive { get; set; }
    }
}
