/*
 * Posts text to a Slack channel through chat.postMessage with a bearer token. The base URL and
 * token are read from appsettings.json on every call. The send blocks the caller and throws only
 * on a non-success HTTP status. Slack reports most API errors inside a 200 reply, and those pass
 * unnoticed.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace MyFFJob.Helpers
{
    public static class SlackHelper
    {
        private static readonly HttpClient Client = new HttpClient();

        public static void SendMessageToChannel(string message, string channel)
        {
            var Configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Configuration["Slack:BaseUrl"]}/api/chat.postMessage")
            {
                Content = JsonContent.Create(new { channel, text = message })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration["Slack:Token"]);
            Client.Send(request).EnsureSuccessStatusCode();
        }
    }
}
