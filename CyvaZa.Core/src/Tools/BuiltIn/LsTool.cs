/*
 * Lists one directory, the working directory by default, after resolving the path to a full path
 * and refusing any path outside the working directory. Subdirectories not starting with a dot come
 * first, then every file including hidden ones, each group sorted by full path with the default
 * string comparer. Entries are written as indented text and as structured entries with file size
 * and UTC last-write time.
 */
using System.Text;
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class LsTool : ITool
{
    public ToolDescriptor Descriptor { get; } = new(
        "LS",
        "Lists directory contents showing file names, types (file/dir), and sizes.",
        Schema,
        false, false, ToolCategory.BuiltIn);

    private static readonly JsonElement Schema = JsonDocument.Parse("""
    {
        "type": "object",
        "properties": {
            "path": { "type": "string", "description": "Directory path to list. Defaults to working directory." }
        },
        "required": []
    }
    """).RootElement.Clone();

    public Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var path = input.TryGetProperty("path", out var pv) ? pv.GetString() : null;
        // A missing or null path lists the working directory, and so does an empty string, since
        // combining it with the working directory leaves that unchanged.
        path ??= context.WorkingDirectory;

        // Resolve relative paths against working directory
        var resolvedPath = path;
        if (!Path.IsPathRooted(resolvedPath))
            resolvedPath = Path.Combine(context.WorkingDirectory, resolvedPath);
        // GetFullPath collapses ".." segments, so "../x" is checked as the absolute path it names.
        resolvedPath = Path.GetFullPath(resolvedPath);

        var workDirFull = Path.GetFullPath(context.WorkingDirectory);
        // The appended separator keeps a sibling such as /work/app2 from passing for /work/app;
        // the comparison is case-sensitive.
        if (!resolvedPath.StartsWith(workDirFull + Path.DirectorySeparatorChar) && resolvedPath != workDirFull)
        {
            return Task.FromResult(new ToolResult($"Access denied: path is outside the working directory: {resolvedPath}", IsError: true, IsRecoverable: true));
        }

        if (!Directory.Exists(resolvedPath))
        {
            return Task.FromResult(new ToolResult($"Directory does not exist: {resolvedPath}", IsError: true, IsRecoverable: true));
        }

        try
        {
            var sb = new StringBuilder();
            var entries = new List<object>();

            foreach (var dir in Directory.EnumerateDirectories(resolvedPath).OrderBy(d => d))
            {
                var name = Path.GetFileName(dir);
                if (name.StartsWith('.'))
                    continue;
                sb.AppendLine($"  {name}/");
                entries.Add(new { name, type = "directory" });
            }

            foreach (var file in Directory.EnumerateFiles(resolvedPath).OrderBy(f => f))
            {
                var name = Path.GetFileName(file);
                var fi = new FileInfo(file);
                var size = fi.Length;
                var sizeStr = FormatSize(size);
                sb.AppendLine($"  {name}  ({sizeStr})");
                entries.Add(new { name, type = "file", sizeBytes = size, modified = fi.LastWriteTimeUtc.ToString("o") });
            }

            var structured = JsonSerializer.SerializeToElement(new { path = resolvedPath, entries = entries.ToArray() });

            // Empty text means no files and no non-dot subdirectories, so a folder holding only
            // hidden directories also reads as empty.
            if (sb.Length == 0)
            {
                return Task.FromResult(new ToolResult("(empty directory)", StructuredOutput: structured));
            }

            return Task.FromResult(new ToolResult(sb.ToString(), StructuredOutput: structured));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult($"Error listing directory: {ex.Message}", IsError: true));
        }
    }

    /// <summary>
    /// Each unit divides by a power of 1024 and shows one decimal in the current culture: 1023 is
    /// "1023 B", 1536 is "1.5 KB", 1048576 is "1.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024.0):F1} MB",
        _ => $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB"
    };
}
