/*
 * Settings for one configured provider: its name, optional type, credentials or the environment
 * variables that hold them, an endpoint, and a map of models.
 */
namespace CyvaZa.Core.Providers;

public sealed record ProviderConfig
{
    public static readonly string[] KnownTypes =
    [
        "anthropic", "openai", "azure-openai", "ollama",
        "opencode-go", "lr-ai-gateway", "lm-studio", "local",
    ];

    public required string Name { get; init; }
    public string? Type { get; init; }
    /// <summary>
    /// Falls back to Name when Type is unset, so an entry named after a known type needs no Type.
    /// </summary>
    public string EffectiveType => Type ?? Name;
    public string? ApiKey { get; init; }
    public string? ApiKeyEnvVar { get; init; }
    public string? Endpoint { get; init; }
    public string? FoundryResource { get; init; }
    public string? FoundryApiKey { get; init; }
    public string? FoundryApiKeyEnvVar { get; init; }
    public Dictionary<string, string> Models { get; init; } = [];
}
