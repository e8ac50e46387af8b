namespace CyvaZa.Core.Providers;

/// <summary>
/// Records where a ModelInfo entry came from. Hardcoded is the zero value.
/// </summary>
public enum ModelInfoSource
{
    /// <summary>Code-embedded fallback in <see cref="ModelCapabilities"/>.</summary>
    Hardcoded,
    /// <summary>Fetched live from a provider's <c>/v1/models</c> endpoint.</summary>
    ProviderApi,
    /// <summary>User-defined entry from <c>~/.cyvaza/config.json</c>.</summary>
    UserConfig,
}
