/*
 * Extends DeviceInfo with the per-device progress stored for a flashing session: error state,
 * current action, step timestamps, initial and new versions, last block and request counters.
 */
using System;
using CeUpgraderCommon;
using Newtonsoft.Json;

namespace CeUpgrader.Models
{
    public class DeviceState : DeviceInfo
    {
        /// <summary>
        /// Back-reference to the owning session for EF Core; it is skipped in JSON so that a device
        /// does not serialize its session, whose DeviceStates would lead back to the device.
        /// </summary>
        [JsonIgnore]
        public SessionStoreModel SessionStoreModel { get; set; }
        
        public int ConnectionSettingId { get; set; }

        public bool IsIECDirectAccess { get; set; }

        public ErrorsStateEnum ErrorsState { get; set; }
   
        public CurrentAction CurrentAction { get; set; } = new CurrentAction();
        
        /// <summary>
        /// Each step timestamp stays at DateTime.MinValue until it is set.
        /// </summary>
        public DateTime DeviceCreateDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime InitVersionGetDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime InitDoneDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime MainBlocksSendDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime ApplySendDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime NewVersionGetDateTime { get; set; } = DateTime.MinValue;
        
        public DateTime LastBlockDateTime { get; set; } = DateTime.MinValue;
        
        public DeviceVersion VersionInitial { get; set; }
        
        public DeviceVersion VersionNew { get; set; }
        
        public int LastBlock { get; set; }
        
        public int RequestsAll { get; set; }
        
        public int RequestsErrors { get; set; }
        
        public int TriesToUpdate { get; set; }
        
        public DeviceState()
        {
        }

        /// <summary>
        /// Takes only Settings and Name from deviceInfo; every other member keeps its default.
        /// </summary>
        public DeviceState(DeviceInfo deviceInfo)
        {
            this.Settings = deviceInfo.Settings;
            this.Name = deviceInfo.Name;
        }
    }
}
