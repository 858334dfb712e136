/*
 * EF Core context over a SQLite file in DirectoryPaths.SessionFolder, holding sessions, their
 * settings and device states, connection settings and statistics. Every new instance calls
 * EnsureCreated, which creates the database and tables when they are absent but leaves an existing
 * schema unchanged. OnModelCreating sets the keys and relationships, and the version helpers turn
 * a DeviceVersion into dotted text and back.
 */
using System;
using System.Linq.Expressions;
using CeUpgrader.Models;
using CeUpgrader.Statistics;
using CeUpgraderCommon;
using Microsoft.EntityFrameworkCore;

namespace CeUpgrader.SaveLoadProviders.DB
{
    public partial class DataContext: DbContext
    {
        private readonly string SessionName = "Sessions";
        
        public DbSet<DeviceState> DeviceStates => Set<DeviceState>();
        
        public DbSet<SessionStoreModel> Sessions => Set<SessionStoreModel>();
        
        public DbSet<SessionSettings> SessionOptions => Set<SessionSettings>();

        public DbSet<ConnectionStoreModel> ConnectionSettings => Set<ConnectionStoreModel>();
        
        public DbSet<SessionStatistic> Statistics => Set<SessionStatistic>();

        public DataContext()
        {
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Create sessions.db to specified path
            optionsBuilder.UseSqlite($"Data Source={DirectoryPaths.SessionFolder}/{SessionName}.db");
            optionsBuilder.EnableDetailedErrors();
            // Sensitive data logging puts parameter values into EF Core logs and exception
            // messages.
            optionsBuilder.EnableSensitiveDataLogging();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DeviceState>(ConfigureDeviceState);
            
            
            modelBuilder.Entity<SessionStoreModel>(s =>
            {
                s.HasKey(k => k.Guid);
                // One session has many device states, and each one points back through
                // SessionStoreModel.
                s.HasMany(d => d.DeviceStates)
                    .WithOne(s => s.SessionStoreModel);
                // One-to-one: the settings row carries the owning session's Guid in SessionGuid.
                s.HasOne(q => q.SessionSettings)
                    .WithOne()
                    .HasForeignKey<SessionSettings>(sets => sets.SessionGuid);
                // IsActive gets no column.
                s.Ignore(d => d.IsActive);
            });
            
            modelBuilder.Entity<SessionSettings>(s =>
            {
                s.HasKey( k => k.Guid );
            });

            modelBuilder.Entity<ConnectionStoreModel>(c =>
            {
                c.HasKey(k => k.Id);
            });
            
            modelBuilder.Entity<SessionStatistic>(s =>
            {
                s.HasKey(k => k.Id);

                // The null navigation, cast so that the right overload is picked, defines a
                // relationship with no navigation property on either side; deleting a session also
                // deletes its statistics rows, matched by SessionGuid.
                s.HasOne((Expression<Func<SessionStatistic, SessionStoreModel>>) null)
                    .WithMany()
                    .HasForeignKey(k => k.SessionGuid)
                    .OnDelete(DeleteBehavior.Cascade);
            });

        }
        
        /// <summary>
        /// Null maps to null; otherwise the result is the version's ToString text.
        /// </summary>
        private string? ConvertVersionToString(DeviceVersion? version)
        {
            if (version == null)
            {
                return null;
            }

            return version.ToString();
        }
        
        private DeviceVersion? ConvertStringToVersion(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            var splitted = s.Split('.');
            return new DeviceVersion(splitted[0], splitted[1], splitted[2], splitted[3]);
        }
    }
}
