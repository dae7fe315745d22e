using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MyFFJob.Helpers;
using MyFFJob.Helpers.Models;
using MyFFJob.Jobs;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace MyFFJob.Tests
{
    // The jobs as the program's container makes them, run with a real PerformContext, against the stand-ins.
    public class JobTests
    {
        private static readonly IHost Host = ProgramTests.Host;
        private static readonly HttpClient Client = new HttpClient
        {
            BaseAddress = new Uri(Host.Services.GetRequiredService<IConfiguration>()["Tappi:BaseUrl"])
        };
        private static readonly double[] RisingCloses = Enumerable.Range(0, 30).Select(i => 2100.0 + 10 * i).ToArray();

        /// <summary>
        /// Wraps the expression in a BackgroundJob so the PerformContext carries a real job. The
        /// method is then called by reflection on a container-made TJob, with the context in place
        /// of the null written in the expression. The method must take that context as its only
        /// argument and return a Task.
        /// </summary>
        private static async Task RunAsync<TJob>(Expression<Func<TJob, Task>> run)
        {
            var storage = Host.Services.GetRequiredService<JobStorage>();
            using var connection = storage.GetConnection();
            var context = new PerformContext(storage, connection, new BackgroundJob("test", Job.FromExpression(run), DateTime.UtcNow), new JobCancellationToken(false));
            await (Task)context.BackgroundJob.Job.Method.Invoke(Host.Services.GetRequiredService<TJob>(), new object[] { context });
        }

        /// <summary>
        /// Four levels up from the test binary folder is the repository root, where
        /// stubs/market.json lives.
        /// </summary>
        private static JsonNode Market()
            => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/market.json")));

        private static async Task PutMarketAsync(JsonNode market)
            => (await Client.PutAsJsonAsync("/market", market)).EnsureSuccessStatusCode();

        private static async Task<JsonArray> MessagesAsync()
            => JsonNode.Parse(await Client.GetStringAsync("/messages")).AsArray();

        /// <summary>
        /// Empties both tables and seeds one enabled or disabled ETHUSDT config: buy at RSI 30,
        /// sell at 70, 1 percent to sell, Quantity left at 0.
        /// </summary>
        private static async Task SetUpRowsAsync(bool transactionJobDisable)
        {
            using var context = TransactionServiceTests.NewContext();
            await context.MyTransaction.ExecuteDeleteAsync();
            await context.MyTransactionConfig.ExecuteDeleteAsync();
            context.MyTransactionConfig.Add(new MyTransactionConfig { Coin = "ETHUSDT", RsiToBuy = 30, RsiToSell = 70, PercentageToSell = 1, TransactionJobDisable = transactionJobDisable });
            await context.SaveChangesAsync();
        }

        private static MyTransaction[] Rows()
        {
            using var context = TransactionServiceTests.NewContext();
            return context.MyTransaction.ToArray();
        }

        /// <summary>
        /// Each case swaps in new BTC/USDT closes and expects one Telegram message with the RSI and
        /// the advice for its band. The file's ETH/USDT closes land below 20, RisingCloses at 100,
        /// and the file's own BTC/USDT closes between 20 and 70.
        /// </summary>
        [Fact]
        public async Task InfoJobSendsTheAdviceForTheRsiToTelegram()
        {
            JsonNode market = Market();
            var cases = new (JsonNode Closes, string Advice)[]
            {
                (market["closes"]["ETH/USDT"].DeepClone(), "it is below than 20, consider to buy."),
                (JsonSerializer.SerializeToNode(RisingCloses), "it is above than 70, consider to sell."),
                (market["closes"]["BTC/USDT"].DeepClone(), "it is between 20 and 70, do nothing.")
            };
            foreach (var (closes, advice) in cases)
            {
                market["closes"]["BTC/USDT"] = closes;
                await PutMarketAsync(market);
                await RunAsync<IRsiInfoJob>(x => x.RunAsync(null));

                // Reading the RSI back from the same closes keeps the expected text exact, down to
                // the float's formatting.
                float rsi = await new TappiHelper().GetRsiOfAsync("BTC/USDT", "5m");
                // Exactly one message, because each PUT cleared the messages from the previous
                // case.
                JsonNode message = Assert.Single(await MessagesAsync());
                Assert.Equal("telegram", (string)message["service"]);
                Assert.Equal($"RSI of BTC/USDT is {rsi}, {advice}", (string)message["text"]);
            }
        }

        [Fact]
        public async Task TransactionJobBuysThenSellsAndReportsEachRunToSlack()
        {
            await SetUpRowsAsync(false);
            JsonNode market = Market();
            await PutMarketAsync(market);

            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            MyTransaction tran = Assert.Single(Rows());
            // One run books the buy and ends with BuyDone, at 2200 for 0.4.
            Assert.Equal(("BuyDone", 2200m, 0.4m), (tran.BuyOrderStatus, tran.BuyAtPrice.Value, tran.Quantity.Value));
            Assert.Contains("Buy order booked", (string)(await MessagesAsync()).Last()["text"]);

            var binance = new BinanceHelper();
            // Carries the balances left by the buy into the next market, since the PUT replaces
            // them too.
            market["balances"] = new JsonObject { ["USDT"] = await binance.GetUsdtBalanceAsync(), ["ETH"] = await binance.GetBalanceAsync("ETH") };
            // Bid 2250 is about 2.3 percent over the 2200 buy price, above the config's 1 percent.
            market["books"]["ETHUSDT"]["bid"] = 2250;
            market["books"]["ETHUSDT"]["ask"] = 2251;
            // Alternating 2260 and 2240 give equal first averages of gains and losses (10 each),
            // keeping RSI near 50, below 70. So no sell is booked despite the price rise.
            market["closes"]["ETH/USDT"] = JsonSerializer.SerializeToNode(Enumerable.Range(0, 30).Select(i => i % 2 == 0 ? 2260.0 : 2240.0));
            await PutMarketAsync(market);
            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            Assert.Null(Rows().Single().SellOrderStatus);

            // RisingCloses lift RSI to 100, above 70, so this run books the sell. The following
            // run finds it filled and finishes it.
            market["closes"]["ETH/USDT"] = JsonSerializer.SerializeToNode(RisingCloses);
            await PutMarketAsync(market);
            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            Assert.Equal("SellInProgress", Rows().Single().SellOrderStatus);
            Assert.Contains("Sell order booked", (string)(await MessagesAsync()).Last()["text"]);

            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            Assert.Equal("SellDone", Rows().Single().SellOrderStatus);
            Assert.Contains($"Finish sell order for transactionId {tran.Id}", (string)(await MessagesAsync()).Last()["text"]);
            Assert.All(await MessagesAsync(), x => Assert.Equal("ffjob", (string)x["chat"]));
        }

        [Fact]
        public async Task TransactionJobDisabledOrRefusedBooksNothing()
        {
            JsonNode market = Market();
            await SetUpRowsAsync(true);
            await PutMarketAsync(market);
            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            // The disabled config leaves the file's 1000 USDT untouched, sends nothing and writes
            // no row.
            Assert.Equal(1000m, await new BinanceHelper().GetUsdtBalanceAsync());
            Assert.Empty(await MessagesAsync());
            Assert.Empty(Rows());

            await SetUpRowsAsync(false);
            market["balances"]["USDT"] = 0;
            await PutMarketAsync(market);
            await RunAsync<ITransactionJob>(x => x.RunAsync(null));
            JsonNode message = Assert.Single(await MessagesAsync());
            Assert.Contains("Buy order failed due to Account has insufficient balance for requested action.", (string)message["text"]);
            Assert.Empty(Rows());
        }
    }
}
