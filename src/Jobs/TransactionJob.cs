/*
 * Runs one step of an RSI and Bollinger-band trading loop for ETH/USDT. It reads the coin's
 * settings row through TransactionService, takes one-minute RSI and bands from TappiHelper and
 * prices and balances from BinanceHelper, may place a buy, then moves every open transaction
 * through its buy and sell states. Each state change is saved right after the exchange call, so
 * the next run continues from the stored status. All progress text goes into one string, which is
 * sent to Slack only when an order was acted on and is always written to the Hangfire console.
 */
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Configuration;
using MyFFJob.Helpers;
using MyFFJob.Helpers.Models;
using MyFFJob.Models;
using MyFFJob.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MyFFJob.Jobs
{
    public interface ITransactionJob
    {
        Task RunAsync(PerformContext log);
    }

    public class TransactionJob : ITransactionJob
    {
        public async Task RunAsync(PerformContext log)
        {
            int HundredPercentage = 100;

            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            string connectionstring = Configuration.GetConnectionString("MyFFJobDBConnection");
            using var dataContext = new MyFFJobContext(connectionstring);
            TransactionService transactionService = new TransactionService(dataContext);
            string coinName = "ETH";
            string coinCode = "ETHUSDT"; //BTCUSDT, ETHUSDT, XRPUSDT
            string coinPair = "ETH/USDT"; //BTC/USDT, ETH/USDT, XRP/USDT
            // A MyTransactionConfig row for coinCode must exist; FirstOrDefaultAsync returns null
            // otherwise, and reading config.Quantity below throws.
            MyTransactionConfig config = await transactionService.GetTransactionConfig(coinCode);

            decimal quantity = config.Quantity;
            int rsiToBuy = config.RsiToBuy;
            int rsiToSell = config.RsiToSell;
            string slackTransactionChannel = "ffjob";
            string slackChannel = "ffinfo";
            decimal percentageToSell = config.PercentageToSell;

            TappiHelper tappiHelper = new TappiHelper();
            float rsi = await tappiHelper.GetRsiOfAsync(coinPair, "1m");
            BBands2Result bb2 = await tappiHelper.GetBBand2OfAsync(coinPair, "1m");

            BinanceHelper binanceHelper = new BinanceHelper();

            decimal askprice = await binanceHelper.GetBestAskPrice(coinCode);
            decimal bidprice = await binanceHelper.GetBestBidPrice(coinCode);
            decimal balance = await binanceHelper.GetUsdtBalanceAsync();
            decimal balanceQuantity = await binanceHelper.GetBalanceAsync(coinName);
            // Replaces the configured quantity with as much coin as the whole USDT balance buys,
            // rounded down to one decimal: 500 USDT at an ask of 1800 gives 0.2777, kept as 0.2,
            // and a balance under a tenth of the price gives 0.
            quantity = Math.Round(balance / askprice, 1, MidpointRounding.ToNegativeInfinity);
            DateTime start = DateTime.Now;
            string messageInfo = $"Config read: {coinCode}, quantity:{quantity}, rsiToBuy:{rsiToBuy}, rsiToSell:{rsiToSell}, percenTageToSell:{percentageToSell}, slackChannel:{slackChannel} \n Job started at {start} \n RSI : {rsi} \n bb2 up : {bb2.ValueUpperBand}, mid: {bb2.ValueMiddleBand}, low: {bb2.ValueLowerBand} \n Best ask price : {askprice} \n Best bid price : {bidprice} \n Current balance : {balance} usdt, quantity to buy {quantity} \n Current balance: {balanceQuantity} {coinName.ToLower()} \n";
            string messageTransactionInfo = string.Empty;
            bool hasTransaction = false;
            // With trading disabled, only the market snapshot in messageInfo is logged.
            if (!config.TransactionJobDisable)
            {
                // Buys when RSI is under the configured level and the ask is below the lower band;
                // the two positive checks keep a zero RSI or zero band from triggering it. Prices
                // are cast to float because the band values are float.
                if (rsi < rsiToBuy && (float)askprice < bb2.ValueLowerBand && rsi > 0 && bb2.ValueLowerBand > 0)
                {
                    // Keeps one open buy per coin: a row with a buy in progress or done and no
                    // sell started blocks a new order.
                    bool hasTransactionExist = await transactionService.IsBuyTransactionExistingAsync(coinCode);
                    if (!hasTransactionExist)
                    {
                        (long orderId, string error) = await binanceHelper.PlaceOrderBuyAsync(coinCode, askprice, quantity);
                        if (orderId > 0)
                        {
                            messageTransactionInfo += $"Buy order booked at {DateTime.Now} at price:{askprice}, quality:{quantity} \n";
                            await transactionService.StartBuyTransactionAsync(coinCode, askprice, quantity, orderId);
                        }
                        else
                        {
                            messageTransactionInfo += $"Buy order failed due to {error} \n";
                        }
                        hasTransaction = true;
                    }
                }

                var trans = await transactionService.GetAllCurrentTransactionAsync();
                if (trans.Any())
                {
                    foreach (var tran in trans)
                    {
                        // Profit is measured against the current bid, the price a sale would get:
                        // a buy at 1800 and a bid of 1890 give 90, a ratio of 0.05 and 5%.
                        decimal? profit = bidprice - tran.BuyAtPrice;
                        decimal? percentageShown = profit / tran.BuyAtPrice;
                        decimal? percentage = percentageShown * HundredPercentage;

                        messageTransactionInfo += $"Job started at {start} : +% = {percentage}%, +usdt = {bidprice - tran.BuyAtPrice} usdt \n";

                        if (tran.BuyOrderStatus == TransactionStatus.BuyInProgress.ToString())
                        {
                            bool isOrderSuccessful = await binanceHelper.IsOrderSuccessful(coinCode, (long)tran.BuyOrderId);
                            if (isOrderSuccessful)
                            {
                                //order success
                                await transactionService.FinishBuyTransactionAsync(tran.Id);
                                messageTransactionInfo += $"Finish buy order for transactionId {tran.Id}, buy order id {tran.BuyOrderId} at {DateTime.Now} \n";
                            }
                            else
                            {
                                // An unfilled buy is withdrawn once the dip has passed, with RSI
                                // back above the buy level and the ask above the lower band.
                                // CancelBuyTransactionAsync then clears the buy fields, so the row
                                // drops out of the open list.
                                if (rsi > rsiToBuy && (float)askprice > bb2.ValueLowerBand)
                                {
                                    //cancel order
                                    (long result, string error) = await binanceHelper.CancelOrderAsync(coinCode, (long)tran.BuyOrderId);
                                    // CancelOrderAsync reports success with the text "ok"; on any
                                    // other text the row stays BuyInProgress and is checked again
                                    // on the next run.
                                    if (error == "ok")
                                    {
                                        await transactionService.CancelBuyTransactionAsync(tran.Id);
                                        messageTransactionInfo += $"Cancel buy successfully (tranId : {tran.Id} \n";
                                    }
                                }
                            }
                            hasTransaction = true;
                        }
                        else if (tran.BuyOrderStatus == TransactionStatus.BuyDone.ToString() && tran.SellOrderStatus == null)
                        {
                            // Sells only when the gain has reached PercentageToSell and the market
                            // looks high by RSI or by the bid touching the upper band. With
                            // PercentageToSell 3, a 5% gain at RSI 72 against a sell level of 70
                            // sells, while a 5% gain at RSI 60 with the bid under the band waits.
                            if (percentage >= percentageToSell && (rsi >= rsiToSell || (float)bidprice >= bb2.ValueUpperBand))
                            {
                                //do sell
                                decimal quantityToSell = Math.Round(balanceQuantity, 2, MidpointRounding.ToNegativeInfinity);
                                if (quantityToSell > 0)
                                {
                                    (long orderId, string error) = await binanceHelper.PlaceOrderSellAsync(coinCode, bidprice, quantityToSell);
                                    if (orderId > 0)
                                    {
                                        messageTransactionInfo += $"Sell order booked at {DateTime.Now} at price:{bidprice}, quality:{quantityToSell}, sellOrderId {orderId}, percentage {percentage} \n";
                                        // TotalSell is computed from the quantity recorded at the
                                        // buy, not from quantityToSell.
                                        await transactionService.StartSellTransactionAsync(tran.Id, bidprice, (decimal)tran.Quantity, orderId);
                                    }
                                    else
                                    {
                                        messageTransactionInfo += $"Error : {error}";
                                    }
                                    hasTransaction = true;
                                }
                                else
                                {
                                    // A zero balance after rounding means the coin is no longer
                                    // held, so the row is closed as SellDone without placing an
                                    // order.
                                    await transactionService.FinishSellTransactionAsync(tran.Id);
                                    messageTransactionInfo += $"Sell order for transactionId {tran.Id} has been done manually \n";
                                }
                            }
                        }
                        else if (tran.SellOrderStatus == TransactionStatus.SellInProgress.ToString())
                        {
                            messageTransactionInfo += $"There is 1 sellinprogress {tran.Id} \n";
                            bool isOrderSuccessful = await binanceHelper.IsOrderSuccessful(coinCode, (long)tran.SellOrderId);
                            if (isOrderSuccessful)
                            {
                                // For a filled sell, the percentage is recomputed from the
                                // recorded sell price instead of the current bid, so the message
                                // shows the realised gain.
                                profit = tran.SellAtPrice - tran.BuyAtPrice;
                                percentageShown = profit / tran.BuyAtPrice;
                                percentage = percentageShown * HundredPercentage;
                                messageTransactionInfo += $"Sellinprogress {tran.Id} DONE \n";

                                //order success
                                await transactionService.FinishSellTransactionAsync(tran.Id);
                                messageTransactionInfo += $"Finish sell order for transactionId {tran.Id}, sellorder id {tran.SellOrderId}, percentage {percentage} \n";
                            }
                            else
                            {
                                // An unfilled sell is withdrawn when both sell signals have gone
                                // or the current bid shows no gain. Clearing the sell fields
                                // returns the row to BuyDone with no sell, so the sell branch can
                                // try again on the next run.
                                if ((rsi < rsiToSell && (float)bidprice < bb2.ValueUpperBand) || percentage <= 0)
                                {
                                    //sometimes we received wrong status from Binance, though it has been filled fully last time, 
                                    //when we place an sell oder, the API will return the status as cancel => we will wrongly set the status as cancel in DB
                                    (long result, string error) = await binanceHelper.CancelOrderAsync(coinCode, (long)tran.SellOrderId);
                                    if (error == "ok")
                                    {
                                        await transactionService.CancelSellTransactionAsync(tran.Id);
                                        messageTransactionInfo += $"Cancel order successfully (tranId : {tran.Id}";
                                    }
                                }
                            }
                            hasTransaction = true;
                        }

                    }
                }

            }

            DateTime end = DateTime.Now;

            if (messageTransactionInfo != string.Empty)
            {
                messageInfo += $"\n{messageTransactionInfo}";
            }

            messageInfo += $"\n Job ended at {end}";

            // Every open transaction adds a profit line, so text alone does not trigger Slack;
            // hasTransaction must also be set by an order that was placed, attempted or polled.
            if(messageTransactionInfo != string.Empty && hasTransaction)
            {
                SlackHelper.SendMessageToChannel(messageInfo, slackTransactionChannel);
            }
            
            // log is the PerformContext that Hangfire supplies at run time in place of the null
            // passed when the job was scheduled.
            log.WriteLine($"{messageInfo}");
        }

    }
}
