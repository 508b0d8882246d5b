using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Tells which quota domain a chat model belongs to from its provider chain: the providers.yml
/// provider named as one of the asked domains ("zai", "bigmodel", "codex", "opencode-go",
/// "commandcode") whose base URL the model's variables carry. The model's value for the
/// provider's secret field is the key that authorizes the quota call.
/// </summary>
public class ModelQuotaResolver
{
    private readonly ModelService _modelService;
    private readonly ProvidersService _providersService;

    public ModelQuotaResolver(ModelService modelService, ProvidersService providersService)
    {
        _modelService = modelService;
        _providersService = providersService;
    }

    /// <summary>
    /// Returns whether the model matched one of <paramref name="quotaDomains"/>, the model's key for
    /// it (null when the model holds none) and the matched domain (a provider key such as "zai").
    /// </summary>
    public (bool isSupported, string? apiKey, string? provider) Resolve(string modelName, string[] quotaDomains)
    {
        if (string.IsNullOrEmpty(modelName) || quotaDomains == null || quotaDomains.Length == 0)
            return (false, null, null);

        var variables = _modelService.ResolveVariables(modelName);
        foreach (var provider in _providersService.GetAllProviders().Providers)
        {
            var domain = quotaDomains.FirstOrDefault(d => string.Equals(d, provider.Name, StringComparison.OrdinalIgnoreCase));
            if (domain == null || !CarriesProviderBaseUrl(variables, provider))
                continue;

            var apiKey = provider.Fields
                .Where(f => string.Equals(f.Type, "secret", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(f.Env))
                .Select(f => variables.GetValueOrDefault(f.Env))
                .FirstOrDefault(v => !string.IsNullOrEmpty(v));
            return (true, apiKey, domain);
        }

        return (false, null, null);
    }

    /// <summary>
    /// True when one *_BASE_URL the provider sets (itself or for a harness) has the same host in the
    /// model's variables.
    /// </summary>
    private static bool CarriesProviderBaseUrl(Dictionary<string, string> variables, ProviderDtoV2 provider)
    {
        var providerVariables = provider.Variables
            .Concat(provider.HarnessOverrides.Values.SelectMany(o => o.Variables));
        foreach (var (key, value) in providerVariables)
        {
            if (!key.EndsWith("_BASE_URL", StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(value, UriKind.Absolute, out var providerUri)
                || !variables.TryGetValue(key, out var modelValue)
                || !Uri.TryCreate(modelValue, UriKind.Absolute, out var modelUri))
                continue;
            if (string.Equals(providerUri.Host, modelUri.Host, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
