using CyvaZa.Core.Providers.Catalog;

namespace CyvaZa.Core.Providers;

using System.Linq;
using Microsoft.Extensions.Logging;

/// <summary>
/// Composite <see cref="IProviderModelCatalog"/>: fans out one
/// <see cref="IProviderModelFetcher"/> per registered provider, merges the
/// results by model id, and caches the merged view.
/// <para>
/// Partial failures are per-provider: a fetcher that throws or returns nothing
/// just contributes an empty list for its own endpoint — it never poisons the
/// rest of the catalog.
/// </para>
/// </summary>
public sealed class ProviderModelCatalog : IProviderModelCatalog
{
    private IReadOnlyList<IProviderModelFetcher> _fetchers;
    private readonly Dictionary<string, ProviderConfig> _providers;
    private readonly ILogger<ProviderModelCatalog> _logger;
    private readonly Lock _gate = new();
    private Task<IReadOnlyList<ModelInfo>>? _cached;

    public ProviderModelCatalog(
        IReadOnlyList<IProviderModelFetcher> fetchers,
        Dictionary<string, ProviderConfig> providers,
        ILogger<ProviderModelCatalog> logger) {
        _fetchers = fetchers;
        _providers = providers;
        _logger = logger;
    }

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct) {
        lock (_gate) {
            // The task itself is cached, so concurrent callers share one in-flight fetch; a
            // faulted task stays cached until InvalidateCache or ReplaceFetchers runs. The first
            // caller's token governs that shared fetch, so a cancelled one is fetched again.
            if (_cached is { IsCanceled: true }) _cached = null;
            _cached ??= FetchAllAsync(ct);
            return _cached;
        }
    }

    /// <summary>
    /// Narrow view: just the merged model ids, in the same order as
    /// <see cref="ListModelsAsync"/>. Cached, same as the rich view.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) =>
        (await ListModelsAsync(ct).ConfigureAwait(false)).Select(static m => m.Id).ToArray();

    /// <summary>
    /// Drops the cached merged list so the next <see cref="ListModelsAsync"/>
    /// call re-fetches. Thread-safe.
    /// </summary>
    public void InvalidateCache() {
        lock (_gate) {
            _cached = null;
        }
    }

    /// <summary>
    /// Swaps the underlying fetcher list and drops the merged cache, so the
    /// next <see cref="ListAsync"/>/<see cref="ListModelsAsync"/> call re-fans
    /// out over the replaced fetchers. <c>_providers</c> is a separate
    /// dictionary captured at construction and is not replaced here.
    /// Thread-safe.
    /// </summary>
    public void ReplaceFetchers(IReadOnlyList<IProviderModelFetcher> fetchers) {
        lock (_gate) {
            // Swapped under the same lock as the cache reset, so no fetch can start against the
            // old list and then be cached.
            _fetchers = fetchers;
            _cached = null;
        }
    }

    private async Task<IReadOnlyList<ModelInfo>> FetchAllAsync(CancellationToken ct) {
        // _fetchers is read when the fetch starts; a later ReplaceFetchers does not affect this
        // run, but it clears the cache so the next call picks up the new list.
        var results = await Task.WhenAll(
            _fetchers.Select(f => RunFetcherAsync(f, ct))
        ).ConfigureAwait(false);

        // Ids that differ only in case are treated as one model and merged.
        var merged = new Dictionary<string, ModelInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var models in results) {
            foreach (var info in models) {
                if (merged.TryGetValue(info.Id, out var existing)) {
                    // The later fetcher's entry goes first in the Merge call, and fetchers run in
                    // registration order.
                    merged[info.Id] = ModelInfoResolver.Merge(info, existing);
                } else {
                    merged[info.Id] = info;
                }
            }
        }

        // Sorted by id, so output order does not depend on which fetcher finished first.
        return merged.Values
            .OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private async Task<IReadOnlyList<ModelInfo>> RunFetcherAsync(
        IProviderModelFetcher fetcher,
        CancellationToken ct) {
        // Lookup uses the dictionary's own comparer, so case handling depends on how the caller
        // built it.
        if (!_providers.TryGetValue(fetcher.ProviderId, out var config)) {
            // A fetcher was registered for a provider this configuration
            // does not know — nothing to fan out to.
            return [];
        }

        try {
            // A fetcher's null (failure, by its contract) contributes nothing, like a throw.
            return await fetcher.FetchModelsAsync(config, ct).ConfigureAwait(false) ?? [];
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            // Per-provider isolation: a broken endpoint contributes an empty
            // list, it does not fail the whole catalog.
            _logger.LogWarning(ex,
                "Failed to list models from provider {ProviderId}; contributing empty list.",
                fetcher.ProviderId);
            return [];
        }
    }
}
