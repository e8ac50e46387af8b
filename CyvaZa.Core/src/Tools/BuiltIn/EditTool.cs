/*
 * Replaces an exact, ordinal match of old_string with new_string in one file inside the working
 * directory. After the inputs are checked and the path is resolved and confined, IsBinaryFile
 * samples the file's first bytes and the text is read whole. Then either the single match is
 * spliced out or, with replace_all, every non-overlapping match is replaced. Results carry the
 * path and the old and new text so the change can be shown as a diff. Failures while reading or
 * writing come back as error results instead of exceptions.
 */
using System.Text;
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class EditTool : ITool
{
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // An absent property gives null, and so does a property holding JSON null.
        var file_path = input.TryGetProperty("file_path", out var fp)
            ? fp.GetString() : null;
        var old_string = input.TryGetProperty("old_string", out var os)
            ? os.GetString() : null;
        var new_string = input.TryGetProperty("new_string", out var ns)
            ? ns.GetString() : null;
        var replace_all = input.TryGetProperty("replace_all", out var ra)
            && ra.GetBoolean();

        if (string.IsNullOrWhiteSpace(file_path))
        {
            return new ToolResult("file_path is required", IsError: true, IsRecoverable: true);
        }

        // An empty old_string is refused too: it matches everywhere, and counting its matches
        // would never end.
        if (string.IsNullOrEmpty(old_string))
        {
            return new ToolResult("old_string is required", IsError: true, IsRecoverable: true);
        }

        if (new_string == null)
        {
            return new ToolResult("new_string is required", IsError: true, IsRecoverable: true);
        }

        // The comparison is ordinal, so strings that differ only in case count as different.
        if (old_string == new_string)
        {
            return new ToolResult("old_string and new_string must be different", IsError: true, IsRecoverable: true);
        }

        if (!Path.IsPathRooted(file_path))
        {
            file_path = Path.Combine(context.WorkingDirectory, file_path);
        }

        file_path = Path.GetFullPath(file_path);
        var working_directory = Path.GetFullPath(context.WorkingDirectory);
        // The separator is appended so a sibling such as "/work2/a.txt" does not pass for the
        // working directory "/work"; GetFullPath has already resolved any ".." segments.
        if (!file_path.StartsWith(working_directory + Path.DirectorySeparatorChar) && file_path != working_directory)
        {
            return new ToolResult($"Access denied: path is outside the working directory: {file_path}", IsError: true, IsRecoverable: true);
        }

        try
        {
            // IsBinaryFile opens the file first, so a missing file or folder shows up here as the
            // exceptions caught at the end.
            if (await IsBinaryFile(file_path, cancellation_token))
            {
                return new ToolResult($"File appears to be binary: {file_path}", IsError: true, IsRecoverable: true);
            }
            var content = await File.ReadAllTextAsync(file_path, cancellation_token);

            string updated_content;
            if (!replace_all)
            {
                var index = content.IndexOf(old_string, StringComparison.Ordinal);
                if (index < 0)
                {
                    return new ToolResult(
                        $"old_string not found in {file_path}. Make sure the string matches exactly, including whitespace and indentation.",
                        IsError: true, IsRecoverable: true);
                }

                // Equal first and last match positions mean there is exactly one match, so
                // counting happens only for the error message.
                var last_index = content.LastIndexOf(old_string, StringComparison.Ordinal);
                if (index != last_index)
                {
                    var occurrence_count = CountOccurrences(content, old_string);
                    return new ToolResult(
                        $"old_string appears {occurrence_count} times in {file_path}. It must be unique. Provide more surrounding context to make the match unique, or use replace_all=true.",
                        IsError: true, IsRecoverable: true);
                }

                // Only the match at index is replaced; the spans join the text before it, the new
                // text and the text after it into one new string.
                updated_content = string.Concat(content.AsSpan(0, index), new_string.AsSpan(), content.AsSpan(index + old_string.Length));
                await File.WriteAllTextAsync(file_path, updated_content, cancellation_token);
                return new ToolResult($"Edit applied to {file_path}", FilePath: file_path,
                    OldText: content, NewText: updated_content);
            }

            var count = CountOccurrences(content, old_string);
            if (count == 0)
            {
                return new ToolResult($"old_string not found in {file_path}.", IsError: true, IsRecoverable: true);
            }

            // Replace walks the text the same way CountOccurrences does, so count is the number of
            // replacements made.
            updated_content = content.Replace(old_string, new_string, StringComparison.Ordinal);
            await File.WriteAllTextAsync(file_path, updated_content, cancellation_token);
            return new ToolResult($"Replaced {count} occurrence(s) in {file_path}", FilePath: file_path,
                OldText: content, NewText: updated_content);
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
            // Any other failure is reported with the exception type's name and is not marked
            // recoverable.
            return new ToolResult($"Error editing file ({ex.GetType().Name}): {ex.Message}", IsError: true);
        }
    }

    /// <summary>
    /// Matches are counted without overlap because each search resumes after the previous match:
    /// "aa" in "aaaa" counts 2.
    /// </summary>
    private static int CountOccurrences(string text, string pattern)
    {
        var count = 0;
        var index = 0;
        while ((index = text.IndexOf(pattern, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += pattern.Length;
        }

        return count;
    }

    private static async Task<bool> IsBinaryFile(string path, CancellationToken ct)
    {
        const int sample_size = 512;
        var buffer = new byte[sample_size];
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // At most the first 512 bytes are read. An empty file reads nothing and counts as text.
        // ReadAsync may return fewer bytes than requested, so only the bytes actually read are
        // checked.
        var read = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(sample_size, fs.Length)), ct);
        for (var index = 0; index < read; index++)
        {
            // A single zero byte marks the file as binary, so UTF-16 text, which holds zero bytes
            // for ASCII characters, is refused as well.
            if (buffer[index] == 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clone detaches the element from the parsed JsonDocument so the schema stays valid for the
    /// type's lifetime.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Absolute path to the file to edit" },
                "old_string": { "type": "string", "description": "The exact text to find and replace. Must appear exactly once in the file." },
                "new_string": { "type": "string", "description": "The replacement text" },
                "replace_all": { "type": "boolean", "description": "If true, replace all occurrences. Default false." }
            },
            "required": ["file_path", "old_string", "new_string"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "Edit",
        Description: "Performs exact string replacement in a file. The old_string must appear exactly once (unless replace_all is true). The old_string must be different from new_string.",
        InputSchema: Schema,
        IsMutating: true,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
