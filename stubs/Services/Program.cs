// Stand-in for TAAPI.IO, Binance's spot REST API, Telegram's Bot API and Slack's Web API, for the -p:Stubs=true build.
// It works from a market (--market file at start; PUT /market replaces the whole state) and keeps the messages (GET /messages).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var gate = new object();
Market market = JsonSerializer.Deserialize<Market>(File.ReadAllText(app.Configuration["market"]), JsonSerializerOptions.Web);

app.MapPut("/market", (Market replacement) => { lock (gate) market = replacement; });
app.MapGet("/messages", () => { lock (gate) return Results.Json(market.Messages); });

// Telegram and Slack
app.MapPost("/{botToken}/sendMessage", (JsonElement body) => Keep("telegram", body.GetProperty("chat_id").ToString(), body.GetProperty("text").GetString()));
// Slack's real chat.postMessage rejects a missing or bad bearer token; this stub ignores the
// Authorization header and always answers ok.
app.MapPost("/api/chat.postMessage", (JsonElement body) => Keep("slack", body.GetProperty("channel").GetString(), body.GetProperty("text").GetString()));

IResult Keep(string service, string chat, string text)
{
    Console.WriteLine($"{service} {chat}: {text}");
    lock (gate) market.Messages.Add(new Message(service, chat, text));
    return Results.Json(new { ok = true });
}

// TAAPI.IO: RSI (14 periods, Wilder's smoothing), Bollinger bands (20 periods, 2 standard deviations)
app.MapGet("/rsi", (string secret, string symbol) => Indicator(secret, symbol, 15, closes =>
{
    double gain = 0, loss = 0;
    for (int i = 1; i < closes.Length; i++)
    {
        double change = closes[i] - closes[i - 1];
        gain = i <= 14 ? gain + Math.Max(change, 0) / 14 : (gain * 13 + Math.Max(change, 0)) / 14;
        loss = i <= 14 ? loss + Math.Max(-change, 0) / 14 : (loss * 13 + Math.Max(-change, 0)) / 14;
    }
    return new { value = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss) };
}));
app.MapGet("/bbands2", (string secret, string symbol) => Indicator(secret, symbol, 20, closes =>
{
    double[] last = closes[^20..];
    double middle = last.Average(), deviation = Math.Sqrt(last.Average(x => (x - middle) * (x - middle)));
    return new { valueUpperBand = middle + 2 * deviation, valueMiddleBand = middle, valueLowerBand = middle - 2 * deviation };
}));

// TAAPI.IO computes from candles of the requested exchange and interval; this stub ignores both
// and always uses the market's stored closes for the symbol.
IResult Indicator(string secret, string symbol, int periods, Func<double[], object> compute)
{
    lock (gate)
    {
        if (secret != market.TaapiSecret)
            return Results.Json(new { errors = new[] { "Invalid secret" } }, statusCode: 401);
        if (!market.Closes.TryGetValue(symbol, out List<double> closes) || closes.Count < periods)
            return Results.Json(new { errors = new[] { $"Not enough candles for {symbol}" } }, statusCode: 400);
        return Results.Json(compute(closes.ToArray()));
    }
}

// Binance
app.MapGet("/api/v3/ticker/bookTicker", (string symbol) =>
{
    lock (gate)
        return market.Books.TryGetValue(symbol, out Book book)
            ? Results.Json(new { symbol, bidPrice = Text(book.Bid), askPrice = Text(book.Ask) })
            : Error(-1121, "Invalid symbol.");
});
app.MapGet("/api/v3/account", (HttpRequest request) => Signed(request, () =>
    Results.Json(new { balances = market.Balances.Select(x => new { asset = x.Key, free = Text(x.Value) }) })));
app.MapPost("/api/v3/order", (HttpRequest request, string symbol, string side, decimal quantity, decimal price) => Signed(request, () =>
{
    if (!market.Books.TryGetValue(symbol, out Book book))
        return Error(-1121, "Invalid symbol.");
    var order = new Order { OrderId = market.Orders.Count + 1, Symbol = symbol, Side = side, Quantity = quantity, Price = price, Status = "NEW" };
    (string asset, decimal amount) = Locked(order, book);
    if (quantity <= 0 || price <= 0 || market.Balances.GetValueOrDefault(asset) < amount)
        return Error(-2010, "Account has insufficient balance for requested action.");
    market.Balances[asset] -= amount;
    market.Orders.Add(order);
    return Filled(order);
}));
app.MapGet("/api/v3/order", (HttpRequest request, string symbol, long orderId) => Signed(request, () =>
{
    Order order = market.Orders.FirstOrDefault(x => x.OrderId == orderId && x.Symbol == symbol);
    return order == null ? Error(-2013, "Order does not exist.") : Filled(order);
}));
app.MapDelete("/api/v3/order", (HttpRequest request, string symbol, long orderId) => Signed(request, () =>
{
    Order order = market.Orders.FirstOrDefault(x => x.OrderId == orderId && x.Symbol == symbol);
    if (order != null)
        Filled(order);
    if (order == null || order.Status != "NEW")
        return Error(-2011, "Unknown order sent.");
    order.Status = "CANCELED";
    (string asset, decimal amount) = Locked(order, market.Books[symbol]);
    market.Balances[asset] += amount;
    return Filled(order);
}));

// A BUY holds the quote asset, a SELL the base asset, until it fills or is cancelled.
(string, decimal) Locked(Order order, Book book) => order.Side == "BUY" ? (book.Quote, order.Quantity * order.Price) : (book.Base, order.Quantity);

// A LIMIT order fills at its price when the book crosses it.
IResult Filled(Order order)
{
    Book book = market.Books[order.Symbol];
    // Binance matches a crossing LIMIT order when it is placed or when the book moves, at the
    // resting price. Here it fills in full at its own price, and only when an order call places or
    // looks it up.
    if (order.Status == "NEW" && (order.Side == "BUY" ? order.Price >= book.Ask : order.Price <= book.Bid))
    {
        order.Status = "FILLED";
        (string asset, decimal amount) = order.Side == "BUY" ? (book.Base, order.Quantity) : (book.Quote, order.Quantity * order.Price);
        market.Balances[asset] = market.Balances.GetValueOrDefault(asset) + amount;
    }
    return Results.Json(new { orderId = order.OrderId, status = order.Status });
}

// Binance also rejects a signed request whose timestamp lies outside the receive window. This stub
// checks only the API key header and the HMAC over the query before the signature.
IResult Signed(HttpRequest request, Func<IResult> handle)
{
    lock (gate)
    {
        string query = request.QueryString.Value.TrimStart('?');
        int at = query.IndexOf("&signature=", StringComparison.Ordinal);
        string signed = at < 0 ? query : query[..at];
        string signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(market.SecretKey), Encoding.UTF8.GetBytes(signed)));
        if (request.Headers["X-MBX-APIKEY"] != market.ApiKey || at < 0 || query[(at + 11)..].ToLowerInvariant() != signature)
            return Error(-1022, "Signature for this request is not valid.");
        return handle();
    }
}

static IResult Error(int code, string msg) => Results.Json(new { code, msg }, statusCode: 400);
static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

app.Run();

class Market
{
    public string ApiKey { get; set; }
    public string SecretKey { get; set; }
    public string TaapiSecret { get; set; }
    public Dictionary<string, List<double>> Closes { get; set; }
    public Dictionary<string, Book> Books { get; set; }
    public Dictionary<string, decimal> Balances { get; set; }
    public List<Order> Orders { get; set; } = new List<Order>();
    public List<Message> Messages { get; set; } = new List<Message>();
}

class Book
{
    public string Base { get; set; }
    public string Quote { get; set; }
    public decimal Bid { get; set; }
    public decimal Ask { get; set; }
}

class Order
{
    public long OrderId { get; set; }
    public string Symbol { get; set; }
    public string Side { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public string Status { get; set; }
}

record Message(string Service, string Chat, string Text);
