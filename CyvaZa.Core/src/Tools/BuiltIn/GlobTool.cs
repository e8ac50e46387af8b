/*
 * Matches one glob against the working directory with Microsoft.Extensions.FileSystemGlobbing,
 * skipping node_modules, .git, bin and obj folders at any depth and refusing patterns with a ".."
 * segment. Matches are sorted newest first by UTC last-write time and capped at 100. They are
 * returned as newline-separated text plus a JSON element with the pattern, a truncated flag and
 * each path with its time.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class GlobTool : ITool
{
    public ToolDescriptor Descriptor { get; } = new(
        "Glob",
        "Finds files matching a glob pattern in the working directory. Returns paths sorted by modification time (most recent first), limited to 100 results.",
        Schema,
        false, false, ToolCategory.BuiltIn);

    private static readonly JsonElement Schema = JsonDocument.Parse("""
    {
        "type": "object",
        "properties": {
            "pattern": { "type": "string", "description": "Glob pattern to match files (e.g. '**/*.cs', 'src/**/*.json')" }
        },
        "required": ["pattern"]
    }
    """).RootElement.Clone();

    public Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // A pattern that is not a JSON string makes GetString throw here, before the try below.
        var pattern = input.TryGetProperty("pattern", out var pv) ? pv.GetString() : null;
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return Task.FromResult(new ToolResult("pattern is required", IsError: true, IsRecoverable: true));
        }
        // The matcher follows ".." segments, so such patterns could list files outside the
        // working directory.
        if (pattern.Split('/', '\\').Contains(".."))
        {
            return Task.FromResult(new ToolResult($"Access denied: pattern reaches outside the working directory: {pattern}", IsError: true, IsRecoverable: true));
        }

        try
        {
            var matcher = new Matcher();
            matcher.AddInclude(pattern);
            matcher.AddExclude("**/node_modules/**");
            matcher.AddExclude("**/.git/**");
            matcher.AddExclude("**/bin/**");
            matcher.AddExclude("**/obj/**");

            // Matching is rooted at the working directory, and each file.Path comes back relative
            // to it.
            var root = new DirectoryInfoWrapper(new DirectoryInfo(context.WorkingDirectory));
            var result = matcher.Execute(root);

            // Sort by modification time, most recent first
            var files = new List<(string Path, DateTime LastModified)>();
            foreach (var file in result.Files)
            {
                var fullPath = Path.Combine(context.WorkingDirectory, file.Path);
                try
                {
                    // Only IOException is skipped per file; any other exception ends the whole
                    // call through the outer catch.
                    if (File.Exists(fullPath))
                        files.Add((file.Path, File.GetLastWriteTimeUtc(fullPath)));
                }
                catch (IOException)
                {
                    // Skip files that were deleted between glob match and stat call
                }
            }

            // Comparing b to a gives descending order, newest first; List.Sort is unstable, so
            // files with equal times may come in any order.
            files.Sort((a, b) => b.LastModified.CompareTo(a.LastModified));

            // Exactly 100 matches is not truncated; 101 or more keeps the newest 100.
            var truncated = files.Count > 100;
            if (truncated)
                files = files.Take(100).ToList();

            // No match is not an error; the structured output then has an empty files array and no
            // truncated field.
            if (files.Count == 0)
            {
                return Task.FromResult(new ToolResult("No files matched the pattern.",
                    StructuredOutput: JsonSerializer.SerializeToElement(new
                    {
                        pattern,
                        files = Array.Empty<object>(),
                    })));
            }

            var sb = new StringBuilder();
            foreach (var (path, _) in files)
                sb.AppendLine(path);

            if (truncated)
                sb.AppendLine("\n[Results limited to 100 files. Refine your pattern for more specific results.]");

            // The "o" format gives an ISO 8601 round-trip time ending in Z, since the times are
            // UTC.
            var structured = JsonSerializer.SerializeToElement(new
            {
                pattern,
                truncated,
                files = files.Select(f => new { path = f.Path, modified = f.LastModified.ToString("o") }).ToArray(),
            });

            return Task.FromResult(new ToolResult(sb.ToString(), WasTruncated: truncated, StructuredOutput: structured));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult($"Error matching pattern: {ex.Message}", IsError: true));
        }
    }
}
