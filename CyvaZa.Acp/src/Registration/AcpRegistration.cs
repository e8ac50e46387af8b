using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyvaZa.Acp.Registration;

/// <summary>
/// Registers or unregisters cyvaza in JetBrains' ~/.jetbrains/acp.json
/// and Zed's ~/.config/zed/settings.json so the IDEs spawn our binary as an ACP server.
/// </summary>
public static class AcpRegistration
{
    public const string AgentName = "cyvaza";

    public static string RegisterJetBrains()
    {
        var (command, args) = ResolveCommandAndArgs();
        var path = GetJetBrainsAcpJsonPath();
        var root = LoadOrCreateAcpJson(path);

        var servers = root["agent_servers"] as JsonObject;
        if (servers is null)
        {
            servers = new JsonObject();
            root["agent_servers"] = servers;
        }

        var args_node = new JsonArray();
        foreach (var arg in args)
            args_node.Add(arg);

        var entry = new JsonObject
        {
            ["command"] = command,
            ["args"] = args_node
        };

        // Assigning by name replaces any earlier cyvaza entry, so registering twice leaves one
        // entry that points at the current command.
        servers[AgentName] = entry;

        var dir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = root.ToJsonString(WriteOptions);
        // The file is rewritten whole from the parsed tree, so any comments in the original are
        // not kept.
        File.WriteAllText(path, json + "\n");

        return path;
    }

    public static string UnregisterJetBrains()
    {
        var path = GetJetBrainsAcpJsonPath();
        if (!File.Exists(path))
            return path;

        // If the existing file cannot be parsed, it is backed up and replaced by the default
        // object, which has no cyvaza entry.
        var root = LoadOrCreateAcpJson(path);
        var servers = root["agent_servers"] as JsonObject;
        servers?.Remove(AgentName);

        var json = root.ToJsonString(WriteOptions);
        File.WriteAllText(path, json + "\n");

        return path;
    }

    public static bool IsRegisteredJetBrains()
    {
        var path = GetJetBrainsAcpJsonPath();
        if (!File.Exists(path)) return false;
        try
        {
            var root = LoadOrCreateAcpJson(path);
            var servers = root["agent_servers"] as JsonObject;
            return servers is not null && servers.ContainsKey(AgentName);
        }
        catch { return false; }
    }

    public static string RegisterZed()
    {
        var (command, args) = ResolveCommandAndArgs();
        var path = GetZedSettingsPath();
        var root = LoadOrCreateZedSettings(path);

        var servers = root["agent_servers"] as JsonObject;
        if (servers is null)
        {
            servers = new JsonObject();
            root["agent_servers"] = servers;
        }

        var args_node = new JsonArray();
        foreach (var arg in args)
            args_node.Add(arg);

        servers[AgentName] = new JsonObject
        {
            ["command"] = command,
            ["args"] = args_node
        };

        // This null check is kept because GetDirectoryName can return null for a root path.
        var dir = Path.GetDirectoryName(path);
        if (dir is not null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(path, root.ToJsonString(WriteOptions) + "\n");
        return path;
    }

    public static string UnregisterZed()
    {
        var path = GetZedSettingsPath();
        if (!File.Exists(path))
            return path;

        var root = LoadOrCreateZedSettings(path);
        var servers = root["agent_servers"] as JsonObject;
        servers?.Remove(AgentName);

        // The file is rewritten even when no cyvaza entry was present, which normalizes the
        // formatting and drops any comments.
        File.WriteAllText(path, root.ToJsonString(WriteOptions) + "\n");
        return path;
    }

    public static bool IsRegisteredZed()
    {
        var path = GetZedSettingsPath();
        if (!File.Exists(path)) return false;
        try
        {
            var root = LoadOrCreateZedSettings(path);
            var servers = root["agent_servers"] as JsonObject;
            return servers is not null && servers.ContainsKey(AgentName);
        }
        catch { return false; }
    }

    internal static string GetJetBrainsAcpJsonPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".jetbrains", "acp.json");
    }

    internal static string GetZedSettingsPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".config", "zed", "settings.json");
    }

    // Zed settings.json may contain comments (.jsonc) — load with comment support.
    // If parsing fails, back up the file and start fresh.
    private static JsonObject LoadOrCreateZedSettings(string path)
    {
        if (!File.Exists(path))
            return new JsonObject();

        try
        {
            var text = File.ReadAllText(path);
            // Comments and trailing commas are skipped because Zed's settings allow them; they are
            // lost on the next write.
            var root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }) as JsonObject;
            // If the root parses but is not an object, such as an array, the result is an empty
            // object with no backup, and the old content is overwritten.
            if (root is not null) return root;
        }
        catch (JsonException)
        {
            // The backup overwrites any earlier .bak, so only the most recent corrupt copy is
            // kept.
            File.Copy(path, path + ".bak", overwrite: true);
        }

        return new JsonObject();
    }

    /// <summary>
    /// Resolves how to launch cyvaza for IDE registration.
    /// Prefers a bare "cyvaza" name if it's on PATH (e.g. dotnet tool install),
    /// then the current executable, then falls back to "dnx -y cyvaza --acp"
    /// for the packaged dnx distribution.
    /// </summary>
    public static (string Command, string[] Args) ResolveCommandAndArgs()
    {
        // If running as a .NET global tool, just use the bare executable name
        if (IsOnPath(AgentName))
            return (AgentName, ["--acp"]);

        // Windows: the shim installs as cyvaza.exe
        if (OperatingSystem.IsWindows() && IsOnPath($"{AgentName}.exe"))
            return ($"{AgentName}.exe", ["--acp"]);

        // When running from source or a self-contained build, use the current executable path
        var current_process = Environment.ProcessPath;
        // If the process path is the dotnet host, the assembly is running under "dotnet run" or
        // "dotnet x.dll", and registering the host itself would not launch this agent.
        if (!string.IsNullOrEmpty(current_process)
            && !current_process.EndsWith("dotnet", StringComparison.OrdinalIgnoreCase)
            && !current_process.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // An absolute path keeps the registration valid when the IDE starts with a different
            // working directory.
            return (Path.GetFullPath(current_process), ["--acp"]);
        }

        // Fallback: no suitable local executable found
        return ("dnx", ["-y", AgentName, "--acp"]);
    }

    /// <summary>Legacy single-path resolution. Prefer ResolveCommandAndArgs for IDE registration.</summary>
    public static string ResolveBinaryPath()
    {
        var (command, _) = ResolveCommandAndArgs();
        return command;
    }

    private static bool IsOnPath(string executable)
    {
        var path_var = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path_var)) return false;
        var separator = OperatingSystem.IsWindows() ? ';' : ':';
        // Empty entries are dropped so that "a::b" does not probe the current directory.
        foreach (var dir in path_var.Split(separator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (File.Exists(Path.Combine(dir, executable)))
                return true;
        }
        return false;
    }

    private static JsonObject LoadOrCreateAcpJson(string path)
    {
        if (!File.Exists(path))
        {
            // A missing file starts with the default MCP settings as well as an empty
            // agent_servers object.
            return new JsonObject
            {
                ["default_mcp_settings"] = new JsonObject
                {
                    ["use_custom_mcp"] = true,
                    ["use_idea_mcp"] = false
                },
                ["agent_servers"] = new JsonObject()
            };
        }

        try
        {
            var text = File.ReadAllText(path);
            if (JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }) is JsonObject root)
            {
                return root;
            }
        }
        catch (JsonException)
        {
            // Back up corrupt file before overwriting
            var backup_path = path + ".bak";
            File.Copy(path, backup_path, overwrite: true);
        }

        // This is the same default as for a missing file; it is reached after a parse error or
        // when the root is not an object.
        return new JsonObject
        {
            ["default_mcp_settings"] = new JsonObject
            {
                ["use_custom_mcp"] = true,
                ["use_idea_mcp"] = false
            },
            ["agent_servers"] = new JsonObject()
        };
    }

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };
}
