/*
 * Fetches RSI and Bollinger band values for a symbol and candle interval from the indicator
 * service, always asking for Binance data. Both public methods go through GetIndicatorAsync, which
 * returns the body on a success status and null otherwise. A failed request therefore gives an RSI
 * of 0, or a band result with all three values 0, instead of an exception.
 */
using Microsoft.Extensions.Configuration;
using MyFFJob.Helpers.Models;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MyFFJob.Helpers
{
    public class TappiHelper
    {
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Web defaults match the reply's camelCase names case-insensitively, so valueUpperBand
        /// fills ValueUpperBand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly string _baseUrl;
        private readonly string _secret;

        public TappiHelper()
        {
            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            _baseUrl = Configuration["Tappi:BaseUrl"];
            _secret = Configuration["Tappi:Secret"];
        }

        public async Task<float> GetRsiOfAsync(string symbol, string interval)
        {
            string json = await GetIndicatorAsync("rsi", symbol, interval);
            // Reads the single "value" field as a float. A missing field throws, while a failed
            // request gives 0.
            return json == null ? 0 : JsonDocument.Parse(json).RootElement.GetProperty("value").GetSingle();
        }

        public async Task<BBands2Result> GetBBand2OfAsync(string symbol, string interval)
        {
            string json = await GetIndicatorAsync("bbands2", symbol, interval);
            return json == null ? new BBands2Result() : JsonSerializer.Deserialize<BBands2Result>(json, JsonOptions);
        }

        private async Task<string> GetIndicatorAsync(string indicator, string symbol, string interval)
        {
            // Secret and symbol are escaped because symbols carry a slash: BTC/USDT is sent as
            // BTC%2FUSDT. The interval is passed as given.
            string url = $"{_baseUrl}/{indicator}?secret={Uri.EscapeDataString(_secret)}&exchange=binance&symbol={Uri.EscapeDataString(symbol)}&interval={interval}";
            HttpResponseMessage response = await Client.GetAsync(url);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
    }
}
