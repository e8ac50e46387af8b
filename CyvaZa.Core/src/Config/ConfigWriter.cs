/*
 * Adds one pattern to the Permissions.Allow list of a JSON config file, which the loader later
 * reads as allow rules, choosing the file by scope. The file is parsed into a mutable JsonNode
 * tree, the Permissions object and Allow array are found or created, and the whole tree is written
 * back indented. A pattern already in the list leaves the file unwritten.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyvaZa.Core.Config;

/// <summary>
/// Appends permission allow-list rules to config files.
/// </summary>
public static class ConfigWriter
{
    /// <summary>
    /// Project scope writes to the per-developer config.local.json, not the shared config.json.
    /// User scope writes to the user-level config.json.
    /// </summary>
    public enum AllowScope
    {
        Project,
        User
    }

    /// <summary>
    /// Resolve which config file path receives the allow rule for the given scope.
    /// </summary>
    public static string ResolveTargetPath(AllowScope scope, string working_directory)
    {
        return scope switch
        {
            AllowScope.Project => ConfigPaths.LocalConfigFile(working_directory),
            AllowScope.User => ConfigPaths.UserConfigFile,
            _ => throw new ArgumentOutOfRangeException(nameof(scope)),
        };
    }

    /// <summary>
    /// Append an allow pattern to Permissions.Allow in the target config file.
    /// Creates the file and intermediate directories when needed. Preserves other keys.
    /// </summary>
    public static string AppendAllowRule(AllowScope scope, string working_directory, string pattern)
    {
        var target_path = ResolveTargetPath(scope, working_directory);
        var target_dir = Path.GetDirectoryName(target_path);
        if (!string.IsNullOrEmpty(target_dir))
        {
            Directory.CreateDirectory(target_dir);
        }

        JsonObject root;
        if (File.Exists(target_path))
        {
            var json = File.ReadAllText(target_path);
            // An empty or whitespace-only file counts as no content. Comments are skipped while
            // parsing, so the rewritten file holds none.
            var parsed = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            // A root that parses to an array or a scalar is replaced by an empty object, and that
            // content is not written back.
            root = parsed as JsonObject ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        var permissions = FindOrCreateObject(root, "Permissions");
        var allow_array = FindOrCreateArray(permissions, "Allow");

        // Matching is exact and ordinal, and non-string entries are ignored. On a match the path
        // is returned without rewriting the file.
        foreach (var existing in allow_array)
        {
            if (existing is JsonValue value && value.TryGetValue<string>(out var text) && text == pattern)
            {
                return target_path;
            }
        }

        allow_array.Add(pattern);

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(target_path, root.ToJsonString(options) + Environment.NewLine);
        return target_path;
    }

    private static JsonObject FindOrCreateObject(JsonObject parent, string key)
    {
        // An exact key is used first, then any key differing only in case whose value is an
        // object. If neither exists, the exact key is set, replacing any non-object value it held.
        if (parent[key] is JsonObject existing)
            return existing;

        foreach (var entry in parent)
        {
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) && entry.Value is JsonObject obj)
                return obj;
        }

        var created = new JsonObject();
        parent[key] = created;
        return created;
    }

    private static JsonArray FindOrCreateArray(JsonObject parent, string key)
    {
        if (parent[key] is JsonArray existing)
            return existing;

        foreach (var entry in parent)
        {
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) && entry.Value is JsonArray arr)
                return arr;
        }

        var created = new JsonArray();
        parent[key] = created;
        return created;
    }
}
