using System.Net.Http.Headers;

namespace CyvaZa.Core.Providers.Catalog;

// The model-list fetchers ProviderModelFetcherFactory hands out, one per provider type. Each reads
// its credentials and endpoint the way ChatClientFactory does for the same type, and, like
// OpenCodeGoModelFetcher, lists nothing when a required key is missing.

/// <summary>Anthropic's <c>GET /v1/models</c> (x-api-key and anthropic-version headers).</summary>
public sealed class AnthropicModelFetcher(HttpClient http, string provider_id = "anthropic") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        var key = ProviderCredentialResolver.Resolve(config, "ANTHROPIC_API_KEY");
        // With no key, an empty list is returned and no request is sent.
        if (string.IsNullOrEmpty(key)) return [];
        // The limit query is appended after the models path, so a configured endpoint gets it too.
        var url = EndpointNormalizer.AppendModelsPath(config.Endpoint ?? "https://api.anthropic.com") + "?limit=1000";
        var json = await ModelListJsonParser.GetJsonAsync(http, url, headers =>
        {
            headers.Add("x-api-key", key);
            headers.Add("anthropic-version", "2023-06-01");
        }, ct).ConfigureAwait(false);
        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}

/// <summary>OpenAI's <c>GET /v1/models</c> with a bearer key.</summary>
public sealed class OpenAIModelFetcher(HttpClient http, string provider_id = "openai") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        var key = ProviderCredentialResolver.Resolve(config, "OPENAI_API_KEY");
        if (string.IsNullOrEmpty(key)) return [];
        var url = EndpointNormalizer.AppendModelsPath(config.Endpoint ?? "https://api.openai.com");
        var json = await ModelListJsonParser.GetJsonAsync(http, url,
            headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", key), ct).ConfigureAwait(false);
        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}

/// <summary>Azure OpenAI's <c>GET {endpoint}/openai/models</c> with the api-key header.</summary>
public sealed class AzureOpenAIModelFetcher(HttpClient http, string provider_id = "azure-openai") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        var key = ProviderCredentialResolver.Resolve(config, "AZURE_OPENAI_API_KEY");
        // A configured endpoint wins over the environment variable. Without a key and an endpoint
        // nothing is listed.
        var endpoint = config.Endpoint ?? Environment.GetEnvironmentVariable("AZURE_OPENAI_ENDPOINT");
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(endpoint)) return [];
        // Trailing slashes are trimmed so the fixed Azure route is appended without a double
        // slash.
        var url = endpoint.TrimEnd('/') + "/openai/models?api-version=2024-10-21";
        var json = await ModelListJsonParser.GetJsonAsync(http, url, headers => headers.Add("api-key", key), ct).ConfigureAwait(false);
        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}

/// <summary>Ollama's <c>GET /api/tags</c>: the locally pulled models, no key.</summary>
public sealed class OllamaModelFetcher(HttpClient http, string provider_id = "ollama") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        // No key is needed. Order of precedence: config, then environment, then the local default
        // port.
        var endpoint = config.Endpoint ?? Environment.GetEnvironmentVariable("OLLAMA_ENDPOINT") ?? "http://localhost:11434";
        var json = await ModelListJsonParser.GetJsonAsync(http, endpoint.TrimEnd('/') + "/api/tags", _ => { }, ct).ConfigureAwait(false);
        // /api/tags lists {"models":[{"name":…}]}; the parser reads "name" where "id" is absent.
        return json.TryGetProperty("models", out var models)
            ? ModelListJsonParser.ParseOpenAiShapeWithMetadata(models, ProviderId)
            : [];
    }
}

/// <summary>lr-ai-gateway's OpenAI-shaped model list; it has no default address.</summary>
public sealed class LrAiGatewayModelFetcher(HttpClient http, string provider_id = "lr-ai-gateway") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        var key = ProviderCredentialResolver.Resolve(config, "LR_AI_GATEWAY_API_KEY");
        // There is no default address, so a missing endpoint lists nothing just like a missing
        // key.
        var endpoint = config.Endpoint ?? Environment.GetEnvironmentVariable("LR_AI_GATEWAY_ENDPOINT");
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(endpoint)) return [];
        var json = await ModelListJsonParser.GetJsonAsync(http, EndpointNormalizer.AppendModelsPath(endpoint),
            headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", key), ct).ConfigureAwait(false);
        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}

/// <summary>LM Studio and other local OpenAI-compatible servers: <c>GET …/v1/models</c>, no key.</summary>
public sealed class LmStudioModelFetcher(HttpClient http, string provider_id = "lm-studio") : IProviderModelFetcher
{
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        // Same precedence as Ollama: config, then environment, then a local default.
        var endpoint = config.Endpoint ?? Environment.GetEnvironmentVariable("LOCAL_ENDPOINT") ?? "http://localhost:1234/v1";
        var json = await ModelListJsonParser.GetJsonAsync(http, EndpointNormalizer.AppendModelsPath(endpoint), _ => { }, ct).ConfigureAwait(false);
        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}
