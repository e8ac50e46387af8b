using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Writes a whole file inside the working directory, creating it and its folders when missing.
/// The result carries the prior and new content so the change can be shown as a diff.
/// </summary>
public sealed class WriteTool : ITool
{
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var file_path = input.TryGetProperty("file_path", out var fp) ? fp.GetString() : null;
        var content = input.TryGetProperty("content", out var c) ? c.GetString() : null;

        if (string.IsNullOrWhiteSpace(file_path))
            return new ToolResult("file_path is required", IsError: true, IsRecoverable: true);
        // An empty string is a valid write; only a missing content is refused.
        if (content == null)
            return new ToolResult("content is required", IsError: true, IsRecoverable: true);

        if (!Path.IsPathRooted(file_path))
            file_path = Path.Combine(context.WorkingDirectory, file_path);
        file_path = Path.GetFullPath(file_path);

        var working_directory = Path.GetFullPath(context.WorkingDirectory);
        if (!file_path.StartsWith(working_directory + Path.DirectorySeparatorChar) && file_path != working_directory)
            return new ToolResult($"Access denied: path is outside the working directory: {file_path}", IsError: true, IsRecoverable: true);

        try
        {
            // OldText stays null for a new file, so the diff shows it as created.
            string? old_text = File.Exists(file_path) ? await File.ReadAllTextAsync(file_path, cancellation_token) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file_path)!);
            await File.WriteAllTextAsync(file_path, content, cancellation_token);
            var verb = old_text == null ? "Created" : "Wrote";
            return new ToolResult($"{verb} {file_path} ({content.Length} chars)", FilePath: file_path,
                OldText: old_text, NewText: content);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ToolResult($"Error writing file ({ex.GetType().Name}): {ex.Message}", IsError: true);
        }
    }

    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Absolute path to the file to write" },
                "content": { "type": "string", "description": "The full content to write to the file" }
            },
            "required": ["file_path", "content"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "Write",
        Description: "Writes a file to the filesystem, replacing it if it exists. Prefer Edit for changes to existing files.",
        InputSchema: Schema,
        IsMutating: true,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
