namespace CyvaZa.Core.Providers.Catalog;

/// <summary>Selects a model fetcher for a configured provider instance.</summary>
public static class ProviderModelFetcherFactory
{
    /// <summary>Creates a fetcher keyed by the map instance name; returns <c>null</c> when unsupported.</summary>
    public static IProviderModelFetcher? Create(string instance_key, ProviderConfig config, HttpClient http)
    {
        // Dispatch goes by the effective type, not by the instance name, so several instances may
        // share one fetcher class.
        var effective_type = config.EffectiveType;

        // The fetcher is handed the instance key as its provider id, so each instance's models
        // stay distinct. An unknown type yields null, not an exception.
        return effective_type switch
        {
            "anthropic" => new AnthropicModelFetcher(http, instance_key),
            "openai" => new OpenAIModelFetcher(http, instance_key),
            "azure-openai" => new AzureOpenAIModelFetcher(http, instance_key),
            "ollama" => new OllamaModelFetcher(http, instance_key),
            "opencode-go" => new OpenCodeGoModelFetcher(http, instance_key),
            "lr-ai-gateway" => new LrAiGatewayModelFetcher(http, instance_key),
            "lm-studio" or "local" => new LmStudioModelFetcher(http, instance_key),
            _ => null,
        };
    }
}
