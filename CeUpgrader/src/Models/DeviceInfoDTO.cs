/*
 * Plain transfer shape for a device's identity, access flag, connection setting id and settings.
 */
using System;
using System.Collections.Generic;
using CeUpgraderCommon;

namespace CeUpgrader.Models
{
    public class DeviceInfoDTO 
    {
        public Guid Guid { get; set; }
        
        public bool IsIECDirectAccess { get; set; }
        
        public int ConnectionSettingId { get; set; }
        
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty dictionary, so a new instance never has null Settings.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();
        
        
        public DeviceInfoDTO()
        {
        }
    }
}
