/*
 * Entry point that builds and runs the ASP.NET Core generic host, with Startup registering
 * Hangfire, its SQL Server storage, the recurring jobs and Razor Pages. Run blocks until the host
 * shuts down.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.SqlServer;
using Hangfire.Storage;
using MyFFJob.Jobs;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;

namespace MyFFJob
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
