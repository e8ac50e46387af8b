/*
 * Builds a plain-text tool catalogue for a model prompt. Generate walks the given tools, skips
 * those outside the allow-list or mutating ones in plan mode, and writes one line per remaining
 * tool with its name and description. BuildParamSummary turns each tool's JSON Schema into a
 * parameter list, reading "properties" and "required" and calling FormatDefault for declared
 * defaults. No state is kept between calls.
 */
using System.Text;
using System.Text.Json;

namespace CyvaZa.Core.Tools;

/// <summary>
/// Generates LLM-readable tool documentation from tool descriptors.
/// </summary>
public static class ToolPromptGenerator
{
    /// <summary>
    /// Returns one line per tool in the format:
    /// <c>**Name** — Description. Params: param1 (type, required), param2 (type, default value).</c>
    /// </summary>
    /// <param name="tools">All registered tools (typically from ToolRegistry.GetAllTools()).</param>
    /// <param name="is_plan_mode">When true only non-mutating tools are included.</param>
    public static string Generate(IEnumerable<ITool> tools, bool is_plan_mode = false, IReadOnlyList<string>? allowed_tool_names = null)
    {
        var sb = new StringBuilder();
        foreach (var tool in tools)
        {
            // A null list means no filtering, while an empty list excludes every tool; names match
            // ignoring case, like the registry's keys.
            if (allowed_tool_names != null && !allowed_tool_names.Contains(tool.Descriptor.Name, StringComparer.OrdinalIgnoreCase)) continue;
            if (is_plan_mode && tool.Descriptor.IsMutating) continue;
            sb.Append("**");
            sb.Append(tool.Descriptor.Name);
            sb.Append("** — ");
            sb.Append(tool.Descriptor.Description);

            // An empty summary, from a schema without properties, drops the " Params:" suffix
            // entirely.
            var param_summary = BuildParamSummary(tool.Descriptor.InputSchema);
            if (param_summary.Length > 0)
            {
                sb.Append(" Params: ");
                sb.Append(param_summary);
            }
            sb.AppendLine();
        }
        // TrimEnd removes the newline after the last line; if no tool passes the filters the
        // result is an empty string.
        return sb.ToString().TrimEnd();
    }

    private static string BuildParamSummary(JsonElement schema)
    {
        // Schemas that are not JSON objects, including an unset JsonElement, produce no parameter
        // list.
        if (schema.ValueKind != JsonValueKind.Object) return "";
        if (!schema.TryGetProperty("properties", out var props)) return "";

        var required_set = new HashSet<string>();
        // A missing or non-array "required" member leaves every parameter optional.
        if (schema.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in req.EnumerateArray())
                if (item.GetString() is { } s)
                    required_set.Add(s);
        }

        var parts = new List<string>();
        foreach (var prop in props.EnumerateObject())
        {
            // Properties without a "type" are reported as strings.
            var type = "string";
            if (prop.Value.TryGetProperty("type", out var t))
                type = t.GetString() ?? "string";

            var is_required = required_set.Contains(prop.Name);
            var default_str = "";
            if (prop.Value.TryGetProperty("default", out var def))
                default_str = ", default " + FormatDefault(def);

            // Required parameters never show a default. For example, properties path (string) and
            // limit (integer, default 100) with required ["path"] give "path (string, required),
            // limit (integer, default 100)."
            if (is_required)
                parts.Add(prop.Name + " (" + type + ", required)");
            else
                parts.Add($"{prop.Name} ({type}{default_str})");
        }

        // Covers a "properties" object with no members.
        if (parts.Count == 0) return "";

        return string.Join(", ", parts) + ".";
    }

    private static string FormatDefault(JsonElement el)
    {
        // String defaults are printed without quotes; numbers, objects and arrays use their raw
        // JSON text.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "\"\"",
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            _ => el.GetRawText(),
        };
    }
}
