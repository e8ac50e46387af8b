using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaZa.Core.Providers.Catalog;

/// <summary>
/// Fetches model metadata from a specific provider's live API endpoint.
/// Implementations are next to their provider (e.g.
/// <see cref="AnthropicModelFetcher"/>) so the merge layer
/// (<see cref="ProviderModelCatalog"/>) does not have to know each API's shape.
///
/// <para>
/// Each fetcher is responsible for parsing its provider's specific JSON wire format,
/// mapping provider-specific fields into the neutral <see cref="ModelInfo"/> shape,
/// and handling its own authentication (headers, query keys, etc.).
/// </para>
/// </summary>
public interface IProviderModelFetcher
{
    /// <summary>
    /// Provider ID this fetcher handles, matching <see cref="ProviderConfig.Name"/>.
    /// </summary>
    string ProviderId { get; }

    /// <summary>
    /// Fetches available models from the provider using the given config.
    /// Returns <c>null</c> on any failure so the caller can fall back to
    /// hardcoded defaults.
    /// </summary>
    Task<IReadOnlyList<ModelInfo>?> FetchModelsAsync(ProviderConfig config, CancellationToken ct);
}
