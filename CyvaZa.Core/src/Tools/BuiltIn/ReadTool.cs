/*
 * Serves the Read tool by resolving the requested path against the working directory and refusing
 * anything outside it. It then rejects files that look binary and returns a window of lines, each
 * prefixed with its 1-based number and a tab. Bad input comes back as recoverable error results
 * instead of exceptions, and failures during the read are turned into results by the catch blocks.
 * IsBinaryFile runs before the full read, so a missing file is first hit when its stream opens and
 * lands in the not-found handlers.
 */
using System.Text;
using CyvaZa.Core.Tools;
namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>Reads a file from disk with optional line range.</summary>
public sealed class ReadTool : ITool
{
    /// <summary>
    /// Clone copies the root element so the static schema no longer depends on the parsed document.
    /// </summary>
    static readonly System.Text.Json.JsonElement Schema = System.Text.Json.JsonDocument.Parse("""
{
    "type": "object",
    "properties": {
        "file_path": { "type": "string", "description": "Absolute path to the file to read" },
        "offset": { "type": "integer", "description": "Line number to start reading from (0-based). Optional." },
        "limit": { "type": "integer", "description": "Maximum number of lines to read. Optional, defaults to 2000." }
    },
    "required": ["file_path"]
}
""").RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "Read",
        Description: "Reads a file from the filesystem. Returns the file content with line numbers. Supports offset and limit parameters for large files.",
        InputSchema: Schema, IsMutating: false, RequiresPermission: false, Category: ToolCategory.BuiltIn);

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement input, IToolContext context,
        CancellationToken cancellation_token)
    {
        var file_path = input.TryGetProperty("file_path", out var fp) ? fp.GetString() : null;
        if (string.IsNullOrWhiteSpace(file_path))
            return new ToolResult("file_path is required", IsError: true, IsRecoverable: true);

        if (!Path.IsPathRooted(file_path))
            file_path = Path.Combine(context.WorkingDirectory, file_path);

        // GetFullPath collapses '.' and '..' segments before the containment check, so a path like
        // '../x' is resolved and then refused.
        file_path = Path.GetFullPath(file_path);

        var root = Path.GetFullPath(context.WorkingDirectory);
        // The trailing separator in the prefix stops a sibling such as /work2 from passing as
        // inside /work. The root itself is accepted as well.
        if (!file_path.StartsWith(root + Path.DirectorySeparatorChar) && file_path != root)
            return new ToolResult(
                    $"Access denied: path is outside the working directory: {file_path}", IsError: true, IsRecoverable: true);

        // If offset or limit is absent, or is a JSON number that doesn't fit an Int32 such as 1.5,
        // it falls back to 0 or ToolConstants.DefaultLineLimit.
        var offset = input.TryGetProperty("offset", out var o) && o.TryGetInt32(out var oi)
                     ? oi : 0;

        var limit = input.TryGetProperty("limit", out var l) && l.TryGetInt32(out var li)
                    ? li : ToolConstants.DefaultLineLimit;

        if (offset < 0)
            return new ToolResult("offset must be >= 0", IsError: true, IsRecoverable: true);

        if (limit <= 0)
            return new ToolResult("limit must be > 0", IsError: true, IsRecoverable: true);

        try
        {
            if (await IsBinaryFile(file_path, cancellation_token))
                return new ToolResult($"File appears to be binary: {file_path}", IsError: true, IsRecoverable: true);

            var allLines = await File.ReadAllLinesAsync(file_path, cancellation_token);

            // An offset at or past the end is a normal result, not an error. An empty file gives
            // 'Offset 0 exceeds file length of 0 lines.'
            if (offset >= allLines.Length)
                return new ToolResult(
                        $"Offset {offset} exceeds file length of {allLines.Length} lines.");

            var end = Math.Min(offset + limit, allLines.Length);
            var lineTruncated = end < allLines.Length;

            var sb = new StringBuilder();
            for (var i = offset; i < end; i++)
            {
                sb.Append(i + 1); // 1-indexed line number
                sb.Append('\t');
                sb.AppendLine(allLines[i]);
            }

            if (lineTruncated)
                sb.AppendLine($"\n[Showing lines {offset + 1}-{end} of {allLines.Length} total. Use offset/limit to read more.]");

            return new ToolResult(sb.ToString(), WasTruncated: lineTruncated);
        }
        catch (FileNotFoundException)
        {
            return new ToolResult($"File does not exist: {file_path}", IsError: true, IsRecoverable: true);
        }
        catch (DirectoryNotFoundException)
        {
            return new ToolResult($"File does not exist: {file_path}", IsError: true, IsRecoverable: true);
        }
        catch (Exception ex)
        {
            // This catch-all leaves IsRecoverable at its default, unlike the input and not-found
            // errors above.
            return new ToolResult($"Error reading file ({ex.GetType().Name}): {ex.Message}", IsError: true);
        }
    }

    /// <summary>
    /// Samples at most the first 512 bytes, and a single zero byte marks the file as binary. The
    /// loop runs only over the count ReadAsync returned, which can be less than requested. An empty
    /// file reads nothing and counts as text.
    /// </summary>
    private static async Task<bool> IsBinaryFile(string path, CancellationToken ct)
    {
        // Read up to 512 bytes and check for null bytes (standard binary heuristic)
        var buffer = new byte[512];
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var read = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(512, fs.Length)), ct);

        for (var i = 0; i < read; i++)
        {
            if (buffer[i] == 0)
                return true;
        }

        return false;
    }
}
