using System.Collections.Generic;
using CeUpgrader.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;

namespace CeUpgrader.SaveLoadProviders.DB
{
    public partial class DataContext
    {
        private void ConfigureDeviceState(EntityTypeBuilder<DeviceState> d)
        {
            d.HasKey(k => k.Guid);
            // CurrentAction is kept in the device's own row.
            d.OwnsOne(k => k.CurrentAction);
            d.Property(k => k.VersionInitial).HasConversion(v => ConvertVersionToString(v), s => ConvertStringToVersion(s));
            d.Property(k => k.VersionNew).HasConversion(v => ConvertVersionToString(v), s => ConvertStringToVersion(s));
            d.Property(k => k.Settings).HasConversion(
                v => JsonConvert.SerializeObject(v),
                s => JsonConvert.DeserializeObject<Dictionary<string, object>>(s));
            // A device belongs to its session: removing it from the session removes its row.
            d.HasOne(k => k.SessionStoreModel)
                .WithMany(s => s.DeviceStates)
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
