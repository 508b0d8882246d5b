/*
 * Creates the HttpClient for Telegram bot traffic. When the TELEGRAM_HTTP_PROXY value read through
 * BrandService is empty, a plain client is returned. Otherwise the handler routes through that
 * proxy, with credentials taken from the URL's user-info part.
 */
using System.Net;

namespace Agent.Services.TelegramBots;

/// <summary>
/// Builds the HttpClient used by TelegramBotClient instances. The proxy from
/// TELEGRAM_HTTP_PROXY, when configured, is applied here on the handler.
/// </summary>
public static class BotsHttpClientFactory
{
    public static HttpClient Create(ILogger logger)
    {
        var proxyUrl = BrandService.GetEnv("TELEGRAM_HTTP_PROXY");
        if (string.IsNullOrEmpty(proxyUrl))
        {
            return new HttpClient();
        }

        // HttpRequestUrl components exclude user info, so a user name and password embedded in the
        // URL are not written to the log. A malformed value throws UriFormatException here.
        logger.LogInformation("Telegram bot using HTTP proxy: {ProxyUrl}", new Uri(proxyUrl).GetComponents(UriComponents.HttpRequestUrl, UriFormat.Unescaped));
        var uri = new Uri(proxyUrl);
        var proxy = new WebProxy(uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.Unescaped));
        proxy.UseDefaultCredentials = false;

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            var userInfo = uri.UserInfo;
            // Splitting at the first colon lets the password contain colons: "u:p%40ss:x" gives
            // user "u" and password "p@ss:x" after unescaping.
            var colonIndex = userInfo.IndexOf(':');
            if (colonIndex >= 0)
            {
                var user = Uri.UnescapeDataString(userInfo.Substring(0, colonIndex));
                var pass = Uri.UnescapeDataString(userInfo.Substring(colonIndex + 1));
                proxy.Credentials = new NetworkCredential(user, pass);
            }
            else
            {
                // User info without a colon is taken as a user name with an empty password.
                proxy.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo), "");
            }
        }

        var handler = new HttpClientHandler { Proxy = proxy, UseProxy = true };
        return new HttpClient(handler);
    }
}
