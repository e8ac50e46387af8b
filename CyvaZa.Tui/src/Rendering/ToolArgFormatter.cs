using System.Linq;
using System.Text.Json;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Format tool arguments for display in the tool header.
/// Parses JSON input and extracts the most meaningful field per tool type.
/// </summary>
internal static class ToolArgFormatter
{
    public static string Format(string name, string input)
    {
        // An unknown name, or a missing or empty key, falls back to a default; this never throws
        // on malformed JSON because every helper catches JsonException, and the RenameReplace
        // helper also the InvalidOperationException of a value of the wrong kind.
        return name switch
        {
            "Read" => ExtractPath(input),
            "Write" => ExtractPath(input),
            "Edit" => ExtractPath(input),
            "ApplyPatch" => ExtractJsonString(input, "patch_path") ?? "",
            "Bash" => Truncate(ExtractJsonString(input, "command") ?? "", 80),
            "Glob" => ExtractJsonString(input, "pattern") ?? "*",
            "Grep" => Truncate(ExtractJsonString(input, "pattern") ?? "", 60),
            "LS" => ExtractJsonString(input, "path") ?? ".",
            "WebFetch" => Truncate(ExtractJsonString(input, "url") ?? "", 60),
            "WebSearch" => Truncate(ExtractJsonString(input, "query") ?? "", 60),
            "Agent" => FormatAgentArgs(input),
            "AskUserQuestion" => Truncate(ExtractJsonString(input, "question") ?? "", 50),
            "TaskCreate" => Truncate(ExtractJsonString(input, "subject") ??
                ExtractJsonString(input, "description") ?? "", 50),
            "TaskUpdate" => $"task {ExtractJsonString(input, "task_id") ?? "?"} → {ExtractJsonString(input, "status")}",
            "RenameReplace" => FormatRenameReplaceArgs(input),
            "GitCommitMessage" => ExtractJsonString(input, "staged_only") == "true"
                ? "staged only" : "all changes",
            _ => FormatGenericArgs(input),
        };
    }

    /// <summary>
    /// Shows at most three scalar properties as name=value; objects, arrays and nulls are skipped
    /// and do not count towards the three.
    /// </summary>
    private static string FormatGenericArgs(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        try
        {
            using var doc = JsonDocument.Parse(input);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return "";
            var parts = new List<string>();
            var count = 0;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (count >= 3) break;
                var val = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null,
                };
                if (val != null)
                {
                    parts.Add($"{prop.Name}={Truncate(val, 30)}");
                    count++;
                }
            }
            // Input that is not valid JSON is shown raw, cut to 80 chars.
            return Truncate(string.Join(", ", parts), 80);
        }
        catch (JsonException) { return Truncate(input, 80); }
    }

    /// <summary>
    /// Format Write tool with content summary: "wrote path (N lines)"
    /// </summary>
    public static string FormatWriteSummary(string input)
    {
        var path = ExtractPath(input);
        var content = ExtractJsonString(input, "content");
        // Counts lines as newlines plus one, so "a\nb" gives 2 and an empty string gives 1; a
        // trailing newline adds one extra line.
        var lines = content == null ? 0 : content.Replace("\r", "").Count(c => c == '\n') + 1;
        return $"wrote {path} ({lines} lines)";
    }

    /// <summary>
    /// Extract file_path or path from JSON using proper key matching.
    /// </summary>
    public static string ExtractPath(string input)
    {
        // "file_path" wins when both keys are present.
        return ExtractJsonString(input, "file_path")
            ?? ExtractJsonString(input, "path")
            ?? "";
    }

    /// <summary>
    /// The result is never longer than max: for example, a 100-char string with max 80 becomes 79
    /// chars plus "…". Requires max &gt;= 1.
    /// </summary>
    public static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// Extract a string value for a specific key from JSON input.
    /// Uses System.Text.Json for reliable parsing of escaped strings and key disambiguation.
    /// </summary>
    public static string? ExtractJsonString(string json, string key)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Only string values are returned; a number or boolean under the key gives null,
                // so "staged_only": true (a JSON boolean) never matches "true".
                if (doc.RootElement.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String)
                    return val.GetString();
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Format RenameReplace args: parse JSON array to show directory and first rename pair.
    /// </summary>
    private static string FormatRenameReplaceArgs(string input)
    {
        // Without a usable "directory" string the directory shows as ".".
        var dir = ExtractJsonString(input, "directory") ?? ".";
        if (string.IsNullOrEmpty(input)) return dir;
        try
        {
            using var doc = JsonDocument.Parse(input);
            if (doc.RootElement.TryGetProperty("replacements", out var reps) && reps.ValueKind == JsonValueKind.Array)
            {
                var count = reps.GetArrayLength();
                // For example, three replacements render as "src a→b +2 more".
                if (count == 0) return dir;
                var first = reps[0];
                // GetString throws InvalidOperationException when "old" or "new" is not a string
                // or null, and TryGetProperty when the root or the first replacement is not an
                // object; the catch below turns both into the plain directory.
                var old = first.TryGetProperty("old", out var o) ? o.GetString() : null;
                var @new = first.TryGetProperty("new", out var n) ? n.GetString() : null;
                var pair = old != null && @new != null ? $"{Truncate(old, 20)}→{Truncate(@new, 20)}" : "?";
                return count > 1 ? $"{dir} {pair} +{count - 1} more" : $"{dir} {pair}";
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return dir;
    }

    /// <summary>
    /// Format Agent args: show subagent type and description.
    /// </summary>
    private static string FormatAgentArgs(string input)
    {
        var type = ExtractJsonString(input, "agent_type") ?? ExtractJsonString(input, "subagent_type") ?? ExtractJsonString(input, "type") ?? "general";
        var desc = ExtractJsonString(input, "description");
        if (desc == null) return type;
        return $"{type}: {Truncate(desc, 50)}";
    }
}
