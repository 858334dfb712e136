/*
 * Carries a session name and a container name for session creation.
 */
namespace CeUpgraderWeb.Models
{
    public class CreateSessionDTO
    {
        public string SessionName { get; set; }
        public string ContainerName { get; set; }
    }
}
