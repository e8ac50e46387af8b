/*
 * Appends a permission specifier to the "Allow" or "Deny" array under "Permissions" in a JSON
 * config file while leaving every other property in place. Each call loads the file (or starts
 * from an empty object), finds or creates the "Permissions" object and the named array, returns
 * early if the exact string is already listed, and otherwise appends it and rewrites the whole
 * file. Calls on one instance are serialized by a lock. IO, access and JSON errors are logged as
 * warnings and never reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyvaZa.Core.Config;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Core.Permissions;

/// <summary>
/// Persists permission rules by surgically editing the user's <c>config.json</c>.
///
/// Preserves every other property untouched by parsing with <see cref="JsonNode"/>,
/// appends the new specifier to the <c>Permissions.Allow</c> or
/// <c>Permissions.Deny</c> array, then re-serializes with 2-space indent.
/// </summary>
public sealed class UserConfigPermissionPersister : IPermissionRulePersister
{
    private readonly string _config_path;
    private readonly ILogger<UserConfigPermissionPersister>? _logger;
    /// <summary>
    /// Guards the whole read-modify-write in Persist, so two calls on this instance cannot both
    /// read the old file and have one append lost.
    /// </summary>
    private readonly object _lock = new();

    public UserConfigPermissionPersister(
        ILogger<UserConfigPermissionPersister>? logger = null,
        string? config_path = null)
    {
        _config_path = config_path ?? Path.Combine(ConfigPaths.UserConfigDir, "config.json");
        _logger = logger;
    }

    public void PersistAllow(string specifier) => Persist(specifier, "Allow");

    public void PersistDeny(string specifier) => Persist(specifier, "Deny");

    private void Persist(string specifier, string list_key)
    {
        // Blank or whitespace-only specifiers return before any file access.
        if (string.IsNullOrWhiteSpace(specifier))
            return;

        lock (_lock)
        {
            try
            {
                var root = LoadOrEmpty();
                var permissions = FindOrCreateObject(root, "Permissions");
                var list = FindOrCreateArray(permissions, list_key);

                // Skip if already present (case-sensitive on specifier, they're not identifiers)
                if (ContainsSpecifier(list, specifier))
                    return;

                // The array node belongs to root, so this append is included when root is
                // serialized below.
                list.Add(specifier);

                // GetDirectoryName can return null for a root path, so the directory is created
                // only when a parent exists and is missing.
                var dir = Path.GetDirectoryName(_config_path);
                if (dir is not null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Comments in the source file are skipped on load, so they are not written back.
                var serialized = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_config_path, serialized);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only these three exception kinds are swallowed; any other exception propagates
                // out of the lock.
                _logger?.LogWarning(ex, "Could not persist permission rule '{Specifier}' to {Path}",
                    specifier, _config_path);
            }
        }
    }

    private JsonObject LoadOrEmpty()
    {
        // A missing or blank file is treated as an empty object, so the first write creates the
        // file.
        if (!File.Exists(_config_path))
            return new JsonObject();

        var raw = File.ReadAllText(_config_path);
        if (string.IsNullOrWhiteSpace(raw))
            return new JsonObject();

        var node_options = new JsonNodeOptions { PropertyNameCaseInsensitive = false };
        var doc_options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // If the root parses as an array or scalar, a new empty object is used instead, and the
        // write then replaces the file with only "Permissions".
        return JsonNode.Parse(raw, node_options, doc_options) is JsonObject obj
            ? obj
            : new JsonObject();
    }

    private static JsonObject FindOrCreateObject(JsonObject parent, string key)
    {
        if (parent[key] is JsonObject child)
            return child;

        // Tolerate alternate casing in pre-existing files
        foreach (var kvp in parent)
        {
            // Reuses a key such as "permissions" so a second, differently cased key is not added;
            // a matching key holding another JSON kind is skipped.
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            if (kvp.Value is JsonObject sameKindObj)
                return sameKindObj;
        }

        var created = new JsonObject();
        // If the exact key exists but is not an object, this assignment replaces its value.
        parent[key] = created;
        return created;
    }

    private static JsonArray FindOrCreateArray(JsonObject parent, string key)
    {
        if (parent[key] is JsonArray arr)
            return arr;

        foreach (var kvp in parent)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            if (kvp.Value is JsonArray sameKindArr)
                return sameKindArr;
        }

        var created = new JsonArray();
        parent[key] = created;
        return created;
    }

    private static bool ContainsSpecifier(JsonArray array, string specifier)
    {
        foreach (var node in array)
        {
            // Non-string elements are ignored, and the comparison is ordinal, so "bash" does not
            // match "Bash".
            if (node is JsonValue value &&
                value.TryGetValue<string>(out var str) &&
                string.Equals(str, specifier, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
