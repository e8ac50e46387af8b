using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Edits Jupyter notebook (.ipynb) cells.
/// Reads the notebook JSON, modifies a specific cell's source, and writes it back.
/// </summary>
public sealed class NotebookEditTool : ITool
{
    /// <summary>
    /// IsMutating is true because a successful call overwrites the notebook file on disk.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new(
        Name: "NotebookEdit",
        Description: "Modifies a cell in a Jupyter notebook (.ipynb file).",
        InputSchema: Schema,
        IsMutating: true,
        Category: ToolCategory.BuiltIn);

    /// <summary>
    /// Schema is static, so it is initialized before any instance builds Descriptor. Clone detaches
    /// the root element from its parsed JsonDocument so it can be kept for the life of the process.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("""
    {
        "type": "object",
        "properties": {
            "file_path": { "type": "string", "description": "Path to the .ipynb notebook file" },
            "cell_index": { "type": "integer", "description": "Zero-based index of the cell to modify" },
            "new_source": { "type": "string", "description": "New source content for the cell" },
            "cell_type": { "type": "string", "description": "Cell type: 'code' or 'markdown'. Optional, keeps existing type if omitted." }
        },
        "required": ["file_path", "cell_index", "new_source"]
    }
    """).RootElement.Clone();

    /// <summary>
    /// Validates the arguments, resolves the path against the working directory and confines it
    /// there, then rebuilds the whole notebook JSON with one cell changed. It writes the result
    /// back and returns both the old and new file text.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        var file_path = input.TryGetProperty("file_path", out var pathProp) ? pathProp.GetString() : null;
        // A cell_index that is not a whole 32-bit number, such as 2.5, fails TryGetInt32 and is
        // reported below as missing.
        var cell_index = input.TryGetProperty("cell_index", out var idxProp) && idxProp.TryGetInt32(out var idx) ? (int?)idx : null;
        var new_source = input.TryGetProperty("new_source", out var srcProp) ? srcProp.GetString() : null;
        var cell_type = input.TryGetProperty("cell_type", out var typeProp) ? typeProp.GetString() : null;

        if (string.IsNullOrWhiteSpace(file_path)) return new ToolResult("file_path is required", IsError: true, IsRecoverable: true);
        if (cell_index is null) return new ToolResult("cell_index is required", IsError: true, IsRecoverable: true);
        if (cell_index < 0) return new ToolResult("cell_index must be >= 0", IsError: true, IsRecoverable: true);
        if (new_source is null) return new ToolResult("new_source is required", IsError: true, IsRecoverable: true);

        // Resolve path
        if (!Path.IsPathRooted(file_path)) file_path = Path.Combine(context.WorkingDirectory, file_path);
        // GetFullPath collapses segments such as "..", so the confinement check compares the real
        // target rather than the raw text.
        file_path = Path.GetFullPath(file_path);

        // Path confinement check
        var fullWorkingDir = Path.GetFullPath(context.WorkingDirectory);
        // Appending the separator stops a sibling directory sharing the prefix from passing: with
        // working directory /work, /workspace/a.ipynb is rejected while /work/a.ipynb is accepted.
        if (!file_path.StartsWith(fullWorkingDir + Path.DirectorySeparatorChar) && file_path != fullWorkingDir)
            return new ToolResult($"Access denied: path is outside the working directory: {file_path}", IsError: true, IsRecoverable: true);

        if (!File.Exists(file_path)) return new ToolResult($"File does not exist: {file_path}", IsError: true, IsRecoverable: true);

        try
        {
            var json = await File.ReadAllTextAsync(file_path, cancellation_token);
            // The document stays alive until the method returns, because the cells and properties
            // enumerated during writing are views into it.
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("cells", out var cells) || cells.ValueKind != JsonValueKind.Array)
                return new ToolResult("Invalid notebook format: missing 'cells' array", IsError: true, IsRecoverable: true);

            var cellCount = cells.GetArrayLength();
            // With three cells, index 3 is rejected as "out of range (0-2)".
            if (cell_index < 0 || cell_index >= cellCount)
                return new ToolResult($"cell_index {cell_index} out of range (0-{cellCount - 1})", IsError: true, IsRecoverable: true);

            // Build the updated notebook JSON
            using var stream = new MemoryStream();
            // The writer's own block disposes it, and so flushes it, before stream.ToArray reads
            // the bytes below.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();

                // Root properties are re-emitted in their original order, and only "cells" is
                // rebuilt, so metadata and format fields pass through unchanged.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Name == "cells")
                    {
                        writer.WritePropertyName("cells");
                        writer.WriteStartArray();

                        var i = 0;
                        foreach (var cell in cells.EnumerateArray())
                        {
                            if (i == cell_index)
                            {
                                // Write updated cell
                                writer.WriteStartObject();
                                foreach (var cellProp in cell.EnumerateObject())
                                {
                                    if (cellProp.Name == "source")
                                    {
                                        // Write new source as array of lines
                                        writer.WritePropertyName("source");
                                        writer.WriteStartArray();
                                        // Both CRLF and LF break lines, and each line except the
                                        // last regains a plain "\n". For example, "a\r\nb\n"
                                        // splits to ["a","b",""] and is written as ["a\n","b\n"]
                                        // because the empty final piece is dropped. An empty
                                        // new_source gives an empty array.
                                        var lines = new_source.Split(["\r\n", "\n"], StringSplitOptions.None);
                                        for (var li = 0; li < lines.Length; li++)
                                        {
                                            if (li < lines.Length - 1)
                                                writer.WriteStringValue(lines[li] + "\n");
                                            else if (!string.IsNullOrEmpty(lines[li]))
                                                writer.WriteStringValue(lines[li]);
                                        }
                                        writer.WriteEndArray();
                                    }
                                    else if (cellProp.Name == "cell_type" && cell_type is not null)
                                    {
                                        // The type is replaced only when the cell already has a
                                        // cell_type property. A cell lacking one does not gain it.
                                        writer.WriteString("cell_type", cell_type);
                                    }
                                    else
                                    {
                                        // All other properties of the target cell are copied
                                        // exactly as they were read.
                                        cellProp.WriteTo(writer);
                                    }
                                }
                                writer.WriteEndObject();
                            }
                            else
                            {
                                // Every cell other than the target is written verbatim.
                                cell.WriteTo(writer);
                            }
                            i++;
                        }

                        writer.WriteEndArray();
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }

                writer.WriteEndObject();
            }

            var output = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The file is overwritten only after the full notebook has been rebuilt, so any
            // failure earlier leaves the original on disk.
            await File.WriteAllTextAsync(file_path, output, cancellation_token);

            // Path and texts let the change be shown as a diff and mirrored to an editor.
            return new ToolResult($"Cell {cell_index} updated in {file_path}", FilePath: file_path, OldText: json, NewText: output);
        }
        catch (Exception ex)
        {
            // Read, parse, write and cancellation failures all end here as an error result instead
            // of escaping the method. Unlike the validation errors above, this result does not set
            // IsRecoverable.
            return new ToolResult($"Error editing notebook: {ex.Message}", IsError: true);
        }
    }
}
