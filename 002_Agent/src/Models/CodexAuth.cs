using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// ~/.codex/auth.json as the Codex CLI writes it (snake_case keys).
/// </summary>
public class CodexAuthFile
{
    [JsonPropertyName("tokens")]
    public CodexAuthTokens? Tokens { get; set; }

    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }
}

public class CodexAuthTokens
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("id_token")]
    public string? IdToken { get; set; }

    [JsonPropertyName("account_id")]
    public string? AccountId { get; set; }
}

/// <summary>
/// A usable ChatGPT access token and account id; NeedsLogin when the refresh token was refused.
/// </summary>
public class CodexCredentials
{
    public string? AccessToken { get; set; }
    public string? AccountId { get; set; }
    public bool NeedsLogin { get; set; }
}

/// <summary>
/// Answer of the OAuth token endpoint to a refresh_token grant.
/// </summary>
public class CodexTokenRefreshResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("id_token")]
    public string? IdToken { get; set; }

    [JsonPropertyName("expires_in")]
    public long? ExpiresIn { get; set; }
}
