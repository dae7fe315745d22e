/*
 * Sets up the host: Hangfire with SQL Server storage and the console extension, both job classes
 * as transient services, a Hangfire processing server and Razor Pages. Configure then mounts the
 * dashboard, registers the two recurring jobs by id and adds routing for the pages.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Hangfire.SqlServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MyFFJob.Jobs;
using System;

namespace MyFFJob
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Uses the same connection string name, MyFFJobDBConnection, that TransactionJob reads
            // for its trading tables.
            services.AddHangfire(configuration => configuration
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseConsole()
                .UseSqlServerStorage(Configuration.GetConnectionString("MyFFJobDBConnection"), new SqlServerStorageOptions
                {
                    CommandBatchMaxTimeout = TimeSpan.FromMinutes(5),
                    SlidingInvisibilityTimeout = TimeSpan.FromMinutes(5),
                    QueuePollInterval = TimeSpan.Zero,
                    UseRecommendedIsolationLevel = true,
                    DisableGlobalLocks = true
                }));
            // When a recurring job fires, Hangfire gets the job interface from the container, so
            // these registrations give each run a new instance.
            services.AddTransient<ITransactionJob, TransactionJob>();
            services.AddTransient<IRsiInfoJob, RsiInfoJob>();
            // Add the processing server as IHostedService
            services.AddHangfireServer();
            services.AddRazorPages();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        #region snippet_Configure
        public void Configure(IApplicationBuilder app,
            IRecurringJobManager recurringJobManager, IServiceProvider serviceProvider)
        {

            app.UseHangfireDashboard("/hangfire",new DashboardOptions
            {
                Authorization = new[]  { new MyAuthorizationFilter() }
            });
            recurringJobManager.AddOrUpdate(
                "Info Job",
                () => serviceProvider.GetService<IRsiInfoJob>().RunAsync(null),
                "*/5 * * * *"
            );
            recurringJobManager.AddOrUpdate(
                "Transaction Job",
                () => serviceProvider.GetService<ITransactionJob>().RunAsync(null),
                "* * * * *"
            );

            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapRazorPages());
        }
        #endregion
    }
}
