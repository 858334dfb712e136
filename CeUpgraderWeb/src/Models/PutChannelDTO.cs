/*
 * Carries a channel name and its settings as name-to-value pairs.
 */
using System.Collections.Generic;

namespace CeUpgraderWeb.Models
{
    public class PutChannelDTO
    {
        public string Name { get; set; }
        public Dictionary<string, object> Settings { get; set; }
    }
}
