using System.Text.RegularExpressions;
using MiniAgent.Types;

namespace MiniAgent.Core;

/// <summary>
/// Decides whether a failed reply is worth sending again. Only transient provider trouble is
/// retried: rate limits, overload, server errors and broken connections or streams. Configuration
/// errors (no base URL, no API key, unknown api), other client errors and refusals are not.
/// </summary>
internal static class RetryClassifier
{
    /// <summary>
    /// HTTP errors are formatted by ProviderErrors as "&lt;status&gt;: &lt;body&gt;" or "&lt;status&gt; (no body)".
    /// </summary>
    private static readonly Regex HttpStatus = new(@"^(\d{3})(?::| \(no body\))", RegexOptions.CultureInvariant);

    private static readonly string[] TransientMarkers =
    [
        "HttpRequestException",
        "IOException",
        "SocketException",
        "TimeoutException",
        "stream ended before message_stop",
        "overloaded_error",
        "rate_limit_error",
        "api_error",
    ];

    public static bool IsRetryable(AssistantMessage message)
    {
        if (message.StopReason != StopReason.Error || string.IsNullOrEmpty(message.ErrorMessage))
        {
            return false;
        }

        var error = message.ErrorMessage;
        var status = HttpStatus.Match(error);
        if (status.Success)
        {
            var code = int.Parse(status.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            return code is 408 or 409 or 425 or 429 || code >= 500;
        }

        return TransientMarkers.Any(marker => error.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
