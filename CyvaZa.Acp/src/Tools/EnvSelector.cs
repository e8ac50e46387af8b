using System.Collections;
using CyvaZa.Acp.Protocol;

namespace CyvaZa.Acp.Tools;

/// <summary>
/// Builds the env array we send when the IDE drives a child terminal.
/// The selector produces an explicit allowlist of variables taken from the
/// parent environment.
/// </summary>
public static class EnvSelector
{
    /// <summary>
    /// Names we always forward when present in the parent env.
    /// </summary>
    private static readonly string[] AlwaysForward =
    {
        "PATH", "LANG", "LC_ALL", "LC_CTYPE", "HOME", "USERPROFILE",
        "TMPDIR", "TEMP", "TMP", "TERM", "SHELL"
    };

    /// <summary>
    /// Provider keys and endpoints forwarded so that tools run in the
    /// terminal can authenticate against the model providers.
    /// </summary>
    private static readonly string[] ProviderKeys =
    {
        "ANTHROPIC_API_KEY", "OPENAI_API_KEY", "AZURE_OPENAI_KEY",
        "AZURE_OPENAI_API_KEY", "AZURE_OPENAI_ENDPOINT", "ANTHROPIC_FOUNDRY_API_KEY",
        "ANTHROPIC_FOUNDRY_RESOURCE", "OLLAMA_HOST", "OPENROUTER_API_KEY"
    };

    /// <summary>
    /// Project-scoped prefix — anything starting with this gets forwarded.
    /// </summary>
    private static readonly string[] PrefixForward =
    {
        "CYVAZA_"
    };

    /// <summary>
    /// Reads the current process environment at call time, so later changes to the environment show
    /// up on the next call.
    /// </summary>
    public static TerminalEnvVar[] BuildForIdeTerminal()
    {
        return BuildForIdeTerminal(Environment.GetEnvironmentVariables());
    }

    // Takes an explicit source dictionary instead of reading the process env.
    internal static TerminalEnvVar[] BuildForIdeTerminal(IDictionary source)
    {
        var envs = new List<TerminalEnvVar>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The first matching entry for a name wins, and later duplicates are dropped by the seen
        // set.
        foreach (DictionaryEntry entry in source)
        {
            // Skips entries whose key or value is not a string, so a null value is never
            // forwarded.
            if (entry.Key is not string name || entry.Value is not string value)
                continue;
            if (string.IsNullOrEmpty(name))
                continue;
            // Anything outside the allowlists is left out, so the terminal never inherits the full
            // parent environment.
            if (!ShouldForward(name))
                continue;

            if (seen.Add(name))
                envs.Add(new TerminalEnvVar(name, value));
        }

        // An empty source, or one with no allowed names, yields an empty array rather than null.
        return envs.ToArray();
    }

    /// <summary>
    /// Exact ordinal match against the fixed names, then an ordinal prefix match. For example,
    /// "path" is not forwarded, while "CYVAZA_X" is.
    /// </summary>
    private static bool ShouldForward(string name)
    {
        foreach (var p in AlwaysForward)
            if (string.Equals(p, name, StringComparison.Ordinal))
                return true;

        foreach (var p in ProviderKeys)
            if (string.Equals(p, name, StringComparison.Ordinal))
                return true;

        foreach (var prefix in PrefixForward)
            if (name.StartsWith(prefix, StringComparison.Ordinal))
                return true;

        return false;
    }
}
