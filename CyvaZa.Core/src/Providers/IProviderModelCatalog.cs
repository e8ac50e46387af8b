namespace CyvaZa.Core.Providers;

/// <summary>
/// Provider-native live model-list source. Implementations live next to their
/// provider (e.g. <c>Providers.Anthropic.ClaudeModelCatalog</c>) so the
/// <see cref="ModelDiscovery"/> merge layer doesn't have to know which API
/// shape each provider speaks — it just asks every catalog for its current
/// list and folds the result with the embedded fallback.
///
/// <para>
/// Fetches for different model capability levels:
/// </para>
/// <list type="bullet">
///   <item><description><see cref="ListModelsAsync"/> — discovery: returns the full set of models available via the provider's API.</description></item>
///   <item><description><see cref="ListAsync"/> — backward compat: returns just the model ID strings.</description></item>
/// </list>
/// </summary>
public interface IProviderModelCatalog
{
    /// <summary>
    /// Fetches the live model list from this provider, including metadata when
    /// the API exposes it (e.g. Anthropic's <c>max_input_tokens</c>).
    /// Returns <c>null</c> on any failure — auth rejection, no key, network
    /// error — and the caller falls back to embedded models.
    /// </summary>
    Task<IReadOnlyList<ModelInfo>?> ListModelsAsync(CancellationToken ct);

    /// <summary>
    /// Backward-compatible convenience: returns just the model ID strings
    /// from <see cref="ListModelsAsync"/>.
    /// </summary>
    Task<IReadOnlyList<string>?> ListAsync(CancellationToken ct);

    /// <summary>
    /// Drops any in-memory cache the catalog is holding so the next
    /// <see cref="ListAsync"/> call goes back to disk/network. Cheap no-op
    /// here so the merge layer can call it uniformly; implementations that
    /// don't cache simply return.
    /// </summary>
    void InvalidateCache();
}
