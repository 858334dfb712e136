/*
 * Entity Framework Core context that exposes a Users table kept in a SQLite file at a fixed path.
 * The parameterless constructor takes no options, so OnConfiguring alone sets up the connection.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace CeUpgraderWeb.Auth
{
    internal class AuthDBContext : DbContext
    {
        public DbSet<User> Users => this.Set<User>();

        /// <summary>
        /// Hard-coded file path: every instance of this context opens this same database file.
        /// </summary>
        private readonly string DBPath = "/mnt/optfs/data/DataBase.sqlite3";
        public AuthDBContext()
        {
        }
        
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var connBuilder = new SqliteConnectionStringBuilder()
                {DataSource = DBPath};
            var conn = new SqliteConnection(connBuilder.ToString());


            optionsBuilder.UseSqlite(conn);
        }   
    }
}
