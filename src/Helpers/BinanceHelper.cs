/*
 * Wraps Binance spot REST calls for best prices, balances and LIMIT orders. Every public method
 * goes through SendAsync. For calls that need authentication, SendAsync appends a timestamp and an
 * HMAC-SHA256 signature. It sends the API key header on every request and parses the reply body as
 * JSON without checking the HTTP status. Placing and cancelling orders map the reply to an
 * (orderId, text) pair: the id and "ok" on success, or 0 and Binance's msg otherwise. Settings are
 * read from appsettings.json once per instance, and all instances share one HttpClient.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MyFFJob.Helpers
{
    public class BinanceHelper
    {
        /// <summary>
        /// Static, so every BinanceHelper reuses one client and its pooled connections instead of
        /// opening new sockets per instance.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly string _secretKey;

        public BinanceHelper()
        {
            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            // A missing key leaves the field null, and the request URL would then begin directly
            // with the path.
            _baseUrl = Configuration["Binance:BaseUrl"];
            _apiKey = Configuration["Binance:ApiKey"];
            _secretKey = Configuration["Binance:SecretKey"];
        }

        /// <summary>
        /// An error reply such as an unknown symbol has no askPrice, so GetProperty throws
        /// KeyNotFoundException instead of returning a price.
        /// </summary>
        public async Task<decimal> GetBestAskPrice(string symbol)
        {
            JsonElement ticker = await SendAsync(HttpMethod.Get, "/api/v3/ticker/bookTicker", $"symbol={symbol}", false);
            return ToDecimal(ticker.GetProperty("askPrice"));
        }

        public async Task<decimal> GetBestBidPrice(string symbol)
        {
            JsonElement ticker = await SendAsync(HttpMethod.Get, "/api/v3/ticker/bookTicker", $"symbol={symbol}", false);
            return ToDecimal(ticker.GetProperty("bidPrice"));
        }

        public async Task<decimal> GetUsdtBalanceAsync()
            => await GetBalanceAsync("USDT");

        /// <summary>
        /// Takes the free amount, not the locked one, from the signed account reply. An asset
        /// missing from the list gives 0, because FirstOrDefault on decimal yields 0.
        /// </summary>
        public async Task<decimal> GetBalanceAsync(string asset)
        {
            JsonElement account = await SendAsync(HttpMethod.Get, "/api/v3/account", string.Empty, true);
            return account.GetProperty("balances").EnumerateArray()
                .Where(x => x.GetProperty("asset").GetString() == asset)
                .Select(x => ToDecimal(x.GetProperty("free")))
                .FirstOrDefault();
        }

        public async Task<(long, string)> PlaceOrderBuyAsync(string symbol, decimal price, decimal quantity)
            => await PlaceOrderAsync(symbol, "BUY", price, quantity);

        public async Task<(long, string)> PlaceOrderSellAsync(string symbol, decimal price, decimal quantity)
            => await PlaceOrderAsync(symbol, "SELL", price, quantity);

        /// <summary>
        /// True only for status FILLED. A new, partly filled or cancelled order gives false, and so
        /// does an error reply, which has no status field.
        /// </summary>
        public async Task<bool> IsOrderSuccessful(string symbol, long orderId)
        {
            JsonElement order = await SendAsync(HttpMethod.Get, "/api/v3/order", $"symbol={symbol}&orderId={orderId}", true);
            return order.TryGetProperty("status", out JsonElement status) && status.GetString() == "FILLED";
        }

        public async Task<(long, string)> CancelOrderAsync(string symbol, long orderId)
            => ToOrderResult(await SendAsync(HttpMethod.Delete, "/api/v3/order", $"symbol={symbol}&orderId={orderId}", true));

        /// <summary>
        /// InvariantCulture keeps the decimal point a dot on any machine culture, so 0.4 is sent as
        /// "0.4" and not "0,4". GTC keeps the order open until it fills or is cancelled.
        /// </summary>
        private async Task<(long, string)> PlaceOrderAsync(string symbol, string side, decimal price, decimal quantity)
        {
            string query = string.Format(CultureInfo.InvariantCulture,
                "symbol={0}&side={1}&type=LIMIT&timeInForce=GTC&quantity={2}&price={3}", symbol, side, quantity, price);
            return ToOrderResult(await SendAsync(HttpMethod.Post, "/api/v3/order", query, true));
        }

        // An order on success, else Binance's error: {"code": ..., "msg": ...}
        private static (long, string) ToOrderResult(JsonElement result)
            => result.TryGetProperty("orderId", out JsonElement orderId)
                ? (orderId.GetInt64(), "ok")
                : (0, result.GetProperty("msg").GetString());

        /// <summary>
        /// Binance sends prices and amounts as JSON strings, so the text is parsed. An element that
        /// is not a string makes GetString throw.
        /// </summary>
        private static decimal ToDecimal(JsonElement value)
            => decimal.Parse(value.GetString(), CultureInfo.InvariantCulture);

        private async Task<JsonElement> SendAsync(HttpMethod method, string path, string query, bool signed)
        {
            // The signature covers the exact query text, so the timestamp is appended before
            // hashing and the signature goes last. An empty query becomes "timestamp=…" with no
            // leading ampersand, then "&signature=" plus the lowercase hex of the HMAC keyed by
            // the secret.
            if (signed)
            {
                query += (query == string.Empty ? "" : "&") + $"timestamp={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                byte[] signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secretKey), Encoding.UTF8.GetBytes(query));
                query += $"&signature={Convert.ToHexStringLower(signature)}";
            }
            var request = new HttpRequestMessage(method, $"{_baseUrl}{path}?{query}");
            request.Headers.Add("X-MBX-APIKEY", _apiKey);
            HttpResponseMessage response = await Client.SendAsync(request);
            // Error bodies such as {"code","msg"} parse like any other reply, which is why
            // ToOrderResult looks for orderId to tell success from failure.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
    }
}
