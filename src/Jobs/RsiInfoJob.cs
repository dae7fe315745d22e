/*
 * Fetches the five-minute RSI of BTC/USDT and posts one Telegram message saying it suggests
 * buying, selling or neither. On every run the job reads the bot token and chat id from
 * appsettings.json itself, not from the host configuration. It sends a message on every run,
 * whatever the value.
 */
using Hangfire.Server;
using Microsoft.Extensions.Configuration;
using MyFFJob.Helpers;
using System;
using System.Threading.Tasks;

namespace MyFFJob.Jobs
{
    public interface IRsiInfoJob
    {
        Task RunAsync(PerformContext log);
    }

    public class RsiInfoJob : IRsiInfoJob
    {
        public async Task RunAsync(PerformContext log)
        {
            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            string coinPair = "BTC/USDT";
            int downThreshold = 20;
            int upThreshold = 70;
            string telegramBotToken = Configuration["Telegram:BotToken"];
            string telegramChatId = Configuration["Telegram:ChatId"];
            TappiHelper tappiHelper = new TappiHelper();
            float rsi = await tappiHelper.GetRsiOfAsync(coinPair, "5m");
            TelegramHelper telegram = new TelegramHelper(telegramBotToken, telegramChatId);
            // Both bounds are inclusive: an RSI of exactly 20 gives the buy hint and exactly 70
            // the sell hint, while 45.3 falls to the final branch.
            if (rsi <= downThreshold)
            {
                await telegram.SendMessageAsync($"RSI of {coinPair} is {rsi}, it is below than {downThreshold}, consider to buy.");
            }
            else if (rsi >= upThreshold)
            {
                await telegram.SendMessageAsync($"RSI of {coinPair} is {rsi}, it is above than {upThreshold}, consider to sell.");
            }
            else
            {
                await telegram.SendMessageAsync($"RSI of {coinPair} is {rsi}, it is between {downThreshold} and {upThreshold}, do nothing.");
            }
        }
    }
}
