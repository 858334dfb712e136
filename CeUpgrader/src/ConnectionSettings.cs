/*
 * Plain settings record pairing a connection's id and name with the library it uses, a hash, and
 * that library's own settings.
 */
using CeUpgraderCommon;

namespace CeUpgrader
{
    public class ConnectionSettings
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string LibName { get; set; } = string.Empty;

        public string Hash { get; set; }

        public ConnectionLibSettings LibSettings { get; set; }
    }
}
