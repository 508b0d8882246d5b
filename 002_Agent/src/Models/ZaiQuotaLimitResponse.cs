using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// Z.ai / bigmodel.cn monitor answer for api/monitor/usage/quota/limit. Fields the service does not
/// read are kept as they came, so the client still gets them under <c>data</c>.
/// </summary>
public class ZaiQuotaLimitResponse
{
    public int? Code { get; set; }
    public string? Msg { get; set; }
    public bool? Success { get; set; }
    public ZaiQuotaLimitData? Data { get; set; }
}

public class ZaiQuotaLimitData
{
    public List<ZaiQuotaLimit>? Limits { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public class ZaiQuotaLimit
{
    /// <summary>TOKENS_LIMIT, CREDIT_LIMIT or TIME_LIMIT.</summary>
    public string? Type { get; set; }
    public double Percentage { get; set; }
    /// <summary>Epoch milliseconds.</summary>
    public long NextResetTime { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
