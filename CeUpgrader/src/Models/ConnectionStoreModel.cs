/*
 * Flattens ConnectionSettings into a database row and keeps the library settings as a JSON string;
 * Id is the key set in DataContext.
 */
using CeUpgrader.SaveLoadProviders;

namespace CeUpgrader.Models
{
    public class ConnectionStoreModel
    {
        public int Id { get; set; }
        
        public string Hash { get; set; }

        public string Name { get; set; } = string.Empty;

        public string LibName { get; set; } = string.Empty;

        public string LibSettingsJson { get; set; } = string.Empty;

        public ConnectionStoreModel()
        {
        }

        public ConnectionStoreModel(ConnectionSettings settings)
        {
            this.Id = settings.Id;
            this.Name = settings.Name;
            this.LibName = settings.LibName;
            // Serialized through ConnectionLibProvider so the settings object fits in one text
            // column.
            this.LibSettingsJson = ConnectionLibProvider.SerializeSettings(settings.LibSettings);
            this.Hash = settings.Hash;
        }
    }
}
