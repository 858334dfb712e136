/*
 * Carries one session Guid and a set of device Guids for deletion.
 */
using CeUpgrader.Models;
using System;
using System.Collections.Generic;

namespace CeUpgraderWeb.Models
{
    public class DeleteDevicesDTO
    {
        public Guid SessionGuid { get; set; }
        public IEnumerable<Guid> DevicesGuids { get; set; }
    }
}
