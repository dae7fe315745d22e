/*
 * Sends text to one Telegram chat through the Bot API sendMessage method. The token and chat id
 * come from the caller, and only the base URL is read from appsettings.json. Requests go to
 * base/bot{token}/sendMessage, and a non-success status throws HttpRequestException.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MyFFJob.Helpers
{
    public class TelegramHelper
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string _baseUrl;
        private readonly string _botToken;
        private readonly string _chatId;

        public TelegramHelper(string botToken, string chatId)
        {
            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            _baseUrl = Configuration["Telegram:BaseUrl"];
            _botToken = botToken;
            _chatId = chatId;
        }

        public async Task SendMessageAsync(string text)
        {
            // chat_id is the Bot API's field name, hence the snake-case member in the anonymous
            // body.
            HttpResponseMessage response = await Client.PostAsJsonAsync($"{_baseUrl}/bot{_botToken}/sendMessage", new { chat_id = _chatId, text });
            response.EnsureSuccessStatusCode();
        }
    }
}
