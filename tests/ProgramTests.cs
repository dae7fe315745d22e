using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

// The tests share one database and one stand-in: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyFFJob.Tests
{
    public class ProgramTests
    {
        // One host for all tests: Hangfire.Console is set up once in a process.
        internal static readonly IHost Host = Program.CreateHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();

        [Fact]
        public async Task ServesDashboardAndAdminWithBothRecurringJobs()
        {
            await Host.StartAsync();
            string address = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            using var client = new HttpClient { BaseAddress = new Uri(address) };

            Assert.Contains("<h1>Admin</h1>", await client.GetStringAsync("/admin"));
            string recurring = await client.GetStringAsync("/hangfire/recurring");
            Assert.Contains("Info Job", recurring);
            Assert.Contains("Transaction Job", recurring);
            await Host.StopAsync();
        }
    }
}
