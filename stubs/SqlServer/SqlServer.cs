// Stand-in for SQL Server (Hangfire.SqlServer and Microsoft.EntityFrameworkCore.SqlServer), built with -p:Stubs=true:
// the calls the program makes hand on to PostgreSQL (Hangfire.PostgreSql, Npgsql's EF Core provider) on the same connection string.
using System;
using Hangfire.PostgreSql;
using Hangfire.SqlServer;

namespace Hangfire.SqlServer
{
    public class SqlServerStorageOptions
    {
        public TimeSpan CommandBatchMaxTimeout { get; set; }
        public TimeSpan SlidingInvisibilityTimeout { get; set; }
        public TimeSpan QueuePollInterval { get; set; }
        public bool UseRecommendedIsolationLevel { get; set; }
        public bool DisableGlobalLocks { get; set; }
    }
}

namespace Hangfire
{
    public static class SqlServerStorageExtensions
    {
        public static IGlobalConfiguration<PostgreSqlStorage> UseSqlServerStorage(this IGlobalConfiguration configuration,
            string connectionString, SqlServerStorageOptions options)
        {
            // The program stores DateTime.Now: let Npgsql take local times, as SQL Server does.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            var postgreSqlOptions = new PostgreSqlStorageOptions
            {
                InvisibilityTimeout = options.SlidingInvisibilityTimeout,
                UseSlidingInvisibilityTimeout = true,
                // No polling delay on SQL Server: PostgreSQL's LISTEN/NOTIFY wakes the workers at once.
                EnableLongPolling = options.QueuePollInterval == TimeSpan.Zero
            };
            if (!postgreSqlOptions.EnableLongPolling)
                postgreSqlOptions.QueuePollInterval = options.QueuePollInterval;
            return configuration.UsePostgreSqlStorage(c => c.UseNpgsqlConnection(connectionString), postgreSqlOptions);
        }
    }
}

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            return optionsBuilder.UseNpgsql(connectionString);
        }
    }
}
