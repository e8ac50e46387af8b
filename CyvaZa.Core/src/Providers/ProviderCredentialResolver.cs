/*
 * Finds an API key by precedence: the configured key, then the configured environment variable,
 * then the caller's default variable. It returns null when none of them is set.
 */
namespace CyvaZa.Core.Providers;

public static class ProviderCredentialResolver
{
    public static string? Resolve(ProviderConfig config, string default_env_var)
    {
        return config.ApiKey ?? (config.ApiKeyEnvVar != null ? Environment.GetEnvironmentVariable(config.ApiKeyEnvVar) : null) ?? Environment.GetEnvironmentVariable(default_env_var);
    }

    /// <summary>
    /// Follows the same precedence as Resolve, but reads the Foundry key fields instead.
    /// </summary>
    public static string? ResolveFoundry(ProviderConfig config, string default_env_var)
    {
        return config.FoundryApiKey ?? (config.FoundryApiKeyEnvVar != null ? Environment.GetEnvironmentVariable(config.FoundryApiKeyEnvVar) : null) ?? Environment.GetEnvironmentVariable(default_env_var);
    }
}
