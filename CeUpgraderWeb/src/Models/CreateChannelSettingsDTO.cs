/*
 * Carries a library name and a settings name for channel-settings creation.
 */
namespace CeUpgraderWeb.Models
{
    public class CreateChannelSettingsDTO
    {
        public string LibName { get; set; }
        public string SettingsName { get; set; }
    }
}
