/*
 * EF Core context over the transaction and per-coin configuration tables, built from a connection
 * string passed in rather than injected options. Every decimal property, such as prices and
 * quantities, maps to precision 18 with scale 8. That scale leaves at most eight decimal places in
 * the database.
 */
using Microsoft.EntityFrameworkCore;

namespace MyFFJob.Helpers.Models
{
    public class MyFFJobContext : DbContext
    {
        private readonly string _connectionString;

        public MyFFJobContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbSet<MyTransaction> MyTransaction { get; set; }
        public DbSet<MyTransactionConfig> MyTransactionConfig { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(_connectionString);
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Crypto prices and quantities
            configurationBuilder.Properties<decimal>().HavePrecision(18, 8);
        }
    }
}
