/*
 * Exercises TransactionService directly against the test database, with a context built from the
 * connection string in the test folder's appsettings.json. JobTests reuses NewContext to reset and
 * read rows. Each test deletes every MyTransaction row first, then checks which rows count as an
 * open buy and which appear in the current list. These checks follow the buy and sell statuses
 * through start, cancel and finish steps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using MyFFJob.Helpers.Models;
using MyFFJob.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MyFFJob.Tests
{
    public class TransactionServiceTests
    {
        private const string Coin = "ETHUSDT";

        /// <summary>
        /// Reads the file from the test binary folder, not the working directory, so any run finds
        /// the same connection string.
        /// </summary>
        public static MyFFJobContext NewContext()
        {
            var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            return new MyFFJobContext(configuration.GetConnectionString("MyFFJobDBConnection"));
        }

        [Fact]
        public async Task ExistingBuyAndCurrentListFollowTheStatuses()
        {
            using var context = NewContext();
            await context.MyTransaction.ExecuteDeleteAsync();
            // Seeds an ETHUSDT sell in progress, a finished ETHUSDT round trip, an ETHUSDT row
            // with no orders, and a BTCUSDT buy in progress.
            context.MyTransaction.AddRange(
                new MyTransaction { Coin = Coin, BuyOrderId = 1, BuyOrderStatus = "BuyDone", SellOrderId = 2, SellOrderStatus = "SellInProgress" },
                new MyTransaction { Coin = Coin, BuyOrderId = 3, BuyOrderStatus = "BuyDone", SellOrderId = 4, SellOrderStatus = "SellDone" },
                new MyTransaction { Coin = Coin },
                new MyTransaction { Coin = "BTCUSDT", BuyOrderId = 5, BuyOrderStatus = "BuyInProgress" });
            await context.SaveChangesAsync();
            var service = new TransactionService(context);

            // No ETHUSDT row has a finished buy without a sell, so no buy exists yet. The current
            // list holds only the open sell (order 2) and the open buy (order 5), each picked as
            // SellOrderId ?? BuyOrderId.
            Assert.False(await service.IsBuyTransactionExistingAsync(Coin));
            Assert.Equal(new long?[] { 2, 5 }, (await service.GetAllCurrentTransactionAsync()).Select(x => x.SellOrderId ?? x.BuyOrderId).OrderBy(x => x));

            // A BuyDone row with no sell counts as an existing buy and joins the current list,
            // making three.
            context.MyTransaction.Add(new MyTransaction { Coin = Coin, BuyOrderId = 6, BuyOrderStatus = "BuyDone" });
            await context.SaveChangesAsync();
            Assert.True(await service.IsBuyTransactionExistingAsync(Coin));
            Assert.Equal(3, (await service.GetAllCurrentTransactionAsync()).Count);
        }

        [Fact]
        public async Task CancelsResetAndAFinishedSellDropsOut()
        {
            using var context = NewContext();
            await context.MyTransaction.ExecuteDeleteAsync();
            var service = new TransactionService(context);

            await service.StartBuyTransactionAsync(Coin, 2000m, 0.5m, 11);
            MyTransaction tran = context.MyTransaction.Single();
            await service.CancelBuyTransactionAsync(tran.Id);
            // Cancelling a buy nulls its order fields on the tracked entity itself, so the test
            // sees them without reloading. The row then counts neither as an existing buy nor as
            // current.
            Assert.True(tran.BuyOrderId == null && tran.BuyOrderStatus == null && tran.BuyAtPrice == null && tran.TotalBuy == null);
            Assert.False(await service.IsBuyTransactionExistingAsync(Coin));
            Assert.Empty(await service.GetAllCurrentTransactionAsync());

            await service.StartBuyTransactionAsync(Coin, 2000m, 0.5m, 12);
            tran = (await service.GetAllCurrentTransactionAsync()).Single();
            await service.FinishBuyTransactionAsync(tran.Id);
            await service.StartSellTransactionAsync(tran.Id, 2100m, 0.5m, 13);
            Assert.False(await service.IsBuyTransactionExistingAsync(Coin));
            // A started sell hides the buy from IsBuyTransactionExistingAsync. Cancelling the sell
            // clears its fields and makes the finished buy count as existing again.
            await service.CancelSellTransactionAsync(tran.Id);
            Assert.True(tran.SellOrderId == null && tran.SellOrderStatus == null && tran.SellAtPrice == null && tran.TotalSell == null);
            Assert.True(await service.IsBuyTransactionExistingAsync(Coin));

            await service.StartSellTransactionAsync(tran.Id, 2100m, 0.5m, 14);
            Assert.Single(await service.GetAllCurrentTransactionAsync());
            // Finishing the sell takes the row out of the current list, leaving it empty.
            await service.FinishSellTransactionAsync(tran.Id);
            Assert.Empty(await service.GetAllCurrentTransactionAsync());
        }
    }
}
