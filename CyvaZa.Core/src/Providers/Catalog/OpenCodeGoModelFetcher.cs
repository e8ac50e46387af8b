/*
 * Lists models from an OpenAI-shaped models endpoint for one configured provider instance. The key
 * is resolved from the config with OPENCODE_API_KEY named as the variable, and no key yields an
 * empty list without any request. The endpoint (or the default base) gets the models path
 * appended, the call uses bearer auth, and a non-success status throws before the body is parsed.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace CyvaZa.Core.Providers.Catalog;

/// <summary>Fetches model lists for OpenCode Go endpoints (OpenAI-shaped <c>GET /models</c>).</summary>
public sealed class OpenCodeGoModelFetcher(HttpClient http, string provider_id = "opencode-go") : IProviderModelFetcher
{
    private const string DefaultBaseUrl = "https://opencode.ai/zen/go";

    /// <summary>
    /// The factory passes the configured instance key here, so parsed models are tagged per
    /// instance.
    /// </summary>
    public string ProviderId { get; } = provider_id;

    public async Task<IReadOnlyList<ModelInfo>> FetchModelsAsync(ProviderConfig config, CancellationToken ct)
    {
        var key = ProviderCredentialResolver.Resolve(config, "OPENCODE_API_KEY");

        if (string.IsNullOrEmpty(key)) return [];

        var url = EndpointNormalizer.AppendModelsPath(config.Endpoint ?? DefaultBaseUrl);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var json = await JsonSerializer.DeserializeAsync<JsonElement>(body, cancellationToken: ct).ConfigureAwait(false);

        return ModelListJsonParser.ParseOpenAiShapeWithMetadata(json, ProviderId);
    }
}
