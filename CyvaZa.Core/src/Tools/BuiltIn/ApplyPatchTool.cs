/*
 * Applies a unified diff, given as the "patch" string of the tool input, to files under the
 * working directory. ParseUnifiedDiff turns the text into one FilePatch per accepted "+++ "
 * header, each holding Hunk objects whose lines are tagged as context, add or remove. ExecuteAsync
 * then passes each FilePatch in order to ApplyFilePatch, which rewrites or deletes that file. A
 * failure in one file is caught and counted without stopping the rest, so files patched earlier
 * stay changed. The summary has one line per file plus the totals.
 */
using System.Text;
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class ApplyPatchTool : ITool
{
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        if (!input.TryGetProperty("patch", out var patch_elem) || patch_elem.ValueKind != JsonValueKind.String)
        {
            return new ToolResult("Missing required parameter: patch", IsError: true, IsRecoverable: true);
        }

        var patch_content = patch_elem.GetString()!;

        if (string.IsNullOrWhiteSpace(patch_content))
        {
            return new ToolResult("Patch content is empty", IsError: true, IsRecoverable: true);
        }

        // Headers whose path resolves outside the working directory are dropped during parsing, so
        // a patch that touches only such files ends in the error below.
        var file_patches = ParseUnifiedDiff(patch_content, context.WorkingDirectory);

        if (file_patches.Count == 0)
        {
            return new ToolResult("No valid hunks found in patch", IsError: true, IsRecoverable: true);
        }

        var result = new StringBuilder();
        var success_count = 0;
        var failure_count = 0;
        (string? OldText, string? NewText) texts = default;

        // texts is overwritten by every successful file and so holds the last one's texts; it is
        // read only below, when the patch names a single file.
        foreach (var file_patch in file_patches)
        {
            try
            {
                texts = await ApplyFilePatch(file_patch, cancellation_token);
                result.AppendLine(file_patch.IsDelete
                    ? $"Deleted {file_patch.FilePath}"
                    : $"Applied patch to {file_patch.FilePath} ({file_patch.Hunks.Count} hunk(s))");
                success_count++;
            }
            catch (Exception error)
            {
                // The exception message becomes part of the summary, for example "file to delete
                // does not exist" from ApplyFilePatch.
                result.AppendLine($"Failed to patch {file_patch.FilePath}: {error.Message}");
                failure_count++;
            }
        }

        result.AppendLine($"Result: {success_count} file(s) patched, {failure_count} failed");

        // A one-file patch carries its path and texts as Edit's result does, so the change can be
        // shown as a diff and mirrored to an editor.
        if (file_patches.Count == 1 && failure_count == 0)
            return new ToolResult(result.ToString().TrimEnd(), FilePath: file_patches[0].FilePath, OldText: texts.OldText, NewText: texts.NewText, IsDelete: file_patches[0].IsDelete);
        // With several files, or any failure, no path or texts are returned, and a single failed
        // file marks the whole result as an error even though other files were changed.
        return new ToolResult(result.ToString().TrimEnd(), IsError: failure_count > 0);
    }

    /// <summary>
    /// One target file: an absolute path already checked to lie inside the working directory, and
    /// its hunks in patch order.
    /// </summary>
    private sealed class FilePatch
    {
        public required string FilePath { get; init; }
        /// <summary>Set by a "+++ /dev/null" header: the "--- " file is removed.</summary>
        public bool IsDelete { get; init; }
        public List<Hunk> Hunks { get; } = [];
    }

    /// <summary>
    /// Numbers from the "@@" header are 1-based as in the diff. Only OldStart decides where
    /// ApplyFilePatch places the hunk; the span it replaces comes from the hunk's own context and
    /// remove lines.
    /// </summary>
    private sealed class Hunk
    {
        public int OldStart { get; init; }
        public int OldCount { get; init; }
        public int NewStart { get; init; }
        public int NewCount { get; init; }
        public List<HunkLine> Lines { get; } = [];
    }

    private enum HunkLineType
    {
        Context,
        Add,
        Remove
    }

    /// <summary>
    /// Content is the diff line without its leading marker character.
    /// </summary>
    private sealed record HunkLine(HunkLineType Type, string Content);

    /// <summary>
    /// Splits only on '\n', so a trailing '\r' stays in each line's content. Lines before the first
    /// "+++ " header, or after a rejected one, are ignored. The patch's final newline is dropped
    /// first, so it does not become an empty context line of the last hunk.
    /// </summary>
    private static List<FilePatch> ParseUnifiedDiff(string diff, string working_directory)
    {
        var file_patches = new List<FilePatch>();
        // TrimEnd('\n') strips every trailing '\n', so trailing empty lines of the patch are
        // dropped as well.
        var lines = diff.TrimEnd('\n').Split('\n');
        FilePatch? current_file_patch = null;
        Hunk? current_hunk = null;
        // old_path keeps the last "--- " path seen and is read only when a "+++ /dev/null" marks a
        // deletion.
        string? old_path = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];

            // The "--- " path is kept only for a deletion; otherwise the target comes from "+++ ".
            // Only a "--- " line followed by "+++ " is a header, so removing a line that starts
            // with "-- " (an SQL comment, say) stays a hunk line.
            if (line.StartsWith("--- ") && index + 1 < lines.Length && lines[index + 1].StartsWith("+++ "))
            {
                old_path = line[4..].Trim();
                continue;
            }

            if (line.StartsWith("+++ "))
            {
                var file_path = line[4..].Trim();
                // A "/dev/null" target with no earlier "--- " header is not a deletion and goes
                // through the path checks as an ordinary path.
                var is_delete = file_path == "/dev/null" && old_path != null;
                // A leading "a/" or "b/" is removed, so "+++ b/src/x.cs" becomes "src/x.cs",
                // resolved against the working directory.
                file_path = StripPathPrefix(is_delete ? old_path! : file_path);

                if (!Path.IsPathRooted(file_path))
                {
                    file_path = Path.Combine(working_directory, file_path);
                }

                // GetFullPath resolves "..", so "../other/x.cs" lands outside the working
                // directory and fails the check below.
                file_path = Path.GetFullPath(file_path);
                var working_dir_normalized = Path.GetFullPath(working_directory);

                // The separator is appended so that a sibling such as "/work2/x" does not pass for
                // the working directory "/work".
                if ((!file_path.StartsWith(working_dir_normalized + Path.DirectorySeparatorChar) && file_path != working_dir_normalized))
                {
                    // The rejected file's hunks are dropped rather than attached to the previous file.
                    current_file_patch = null;
                    current_hunk = null;
                    continue;
                }

                current_file_patch = new FilePatch { FilePath = file_path, IsDelete = is_delete };
                file_patches.Add(current_file_patch);
                current_hunk = null;
                continue;
            }

            // An "@@" line before any accepted header, or after a rejected one, opens no hunk, and
            // the lines under it are then skipped because current_hunk is null.
            if (line.StartsWith("@@ ") && current_file_patch != null)
            {
                var (old_start, old_count, new_start, new_count) = ParseHunkHeader(line);
                current_hunk = new Hunk
                {
                    OldStart = old_start,
                    OldCount = old_count,
                    NewStart = new_start,
                    NewCount = new_count
                };
                current_file_patch.Hunks.Add(current_hunk);
                continue;
            }

            if (current_hunk == null)
            {
                continue;
            }

            // Lines starting with any other character, such as "\ No newline at end of file",
            // match none of these branches and are skipped.
            if (line.StartsWith('-'))
            {
                current_hunk.Lines.Add(new HunkLine(HunkLineType.Remove, line[1..]));
            }
            else if (line.StartsWith('+'))
            {
                current_hunk.Lines.Add(new HunkLine(HunkLineType.Add, line[1..]));
            }
            else if (line.StartsWith(' ') || line.Length == 0)
            {
                // An empty line is taken as an empty context line.
                var content = line.Length > 0 ? line[1..] : "";
                current_hunk.Lines.Add(new HunkLine(HunkLineType.Context, content));
            }
        }

        return file_patches;
    }

    private static string StripPathPrefix(string path)
    {
        if (path.StartsWith("b/") || path.StartsWith("a/"))
        {
            return path[2..];
        }
        return path;
    }

    /// <summary>
    /// Example: "@@ -3,4 +3,5 @@ void F()" takes the text between the first '@' plus two and the
    /// last "@@", which is "-3,4 +3,5", giving (3, 4, 3, 5). A line without that pair keeps the
    /// defaults start 1 and count 0.
    /// </summary>
    private static (int OldStart, int OldCount, int NewStart, int NewCount) ParseHunkHeader(string line)
    {
        var old_start = 1;
        var old_count = 0;
        var new_start = 1;
        var new_count = 0;

        var at_start = line.IndexOf('@');
        var second_at = line.LastIndexOf("@@", StringComparison.Ordinal);

        if (at_start < 0 || second_at <= at_start)
        {
            return (old_start, old_count, new_start, new_count);
        }

        var hunk_range = line[(at_start + 2)..second_at].Trim();
        var parts = hunk_range.Split(' ');

        if (parts.Length >= 1 && parts[0].StartsWith('-'))
        {
            ParseRange(parts[0][1..], out old_start, out old_count);
        }

        if (parts.Length >= 2 && parts[1].StartsWith('+'))
        {
            ParseRange(parts[1][1..], out new_start, out new_count);
        }

        return (old_start, old_count, new_start, new_count);
    }

    /// <summary>
    /// A range without a comma has count 1, so "-7" means one line at 7. An unparseable start falls
    /// back to 1, and an unparseable count falls back to 0.
    /// </summary>
    private static void ParseRange(string range, out int start, out int count)
    {
        var comma_index = range.IndexOf(',');
        if (comma_index >= 0)
        {
            if (!int.TryParse(range[..comma_index], out start))
            {
                start = 1;
            }
            if (!int.TryParse(range[(comma_index + 1)..], out count))
            {
                count = 0;
            }
        }
        else
        {
            if (!int.TryParse(range, out start))
            {
                start = 1;
            }
            count = 1;
        }
    }

    /// <summary>
    /// Hunks are applied by position only, and context lines are not compared with the file. A
    /// missing file is created along with its directories and treated as empty. Returns the
    /// file's text before and after; after is null for a deleted file.
    /// </summary>
    private static async Task<(string? OldText, string? NewText)> ApplyFilePatch(FilePatch file_patch, CancellationToken cancellation_token)
    {
        // The text is read before deletion so it can be returned as OldText. A missing file
        // throws, and ExecuteAsync counts that as a failure.
        if (file_patch.IsDelete)
        {
            if (!File.Exists(file_patch.FilePath))
                throw new FileNotFoundException("file to delete does not exist");
            var deleted_text = await File.ReadAllTextAsync(file_patch.FilePath, cancellation_token);
            File.Delete(file_patch.FilePath);
            return (deleted_text, null);
        }

        string? old_text = null;
        string[] original_lines;
        if (File.Exists(file_patch.FilePath))
        {
            old_text = await File.ReadAllTextAsync(file_patch.FilePath, cancellation_token);
            // ReadAllLines splits on "\r\n", "\n" and "\r", and the write below ends every line
            // with Environment.NewLine, so the file's line endings become the platform's.
            original_lines = await File.ReadAllLinesAsync(file_patch.FilePath, cancellation_token);
        }
        else
        {
            var directory = Path.GetDirectoryName(file_patch.FilePath);
            // GetDirectoryName returns null for a root path, and then no directory is created.
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
            }
            original_lines = [];
        }

        var result_lines = original_lines.ToList();
        // line_offset is the lines earlier hunks added minus those they removed, because each
        // OldStart refers to the file as it was before patching.
        var line_offset = 0;

        foreach (var hunk in file_patch.Hunks)
        {
            // Example: for a 10-line file, a hunk at -3 holding " a", "-b", "+c", "+d" gives
            // target_start 2, hunk_length 2 and new_lines ["a","c","d"]. Indices 2 and 3 are
            // replaced by three lines and line_offset becomes 1, so a following hunk at -8 starts
            // at index 8.
            var target_start = Math.Max(0, hunk.OldStart - 1) + line_offset;

            var new_lines = new List<string>();
            var current_pos = target_start;

            foreach (var hunk_line in hunk.Lines)
            {
                switch (hunk_line.Type)
                {
                    case HunkLineType.Context:
                        // Context lines are written back from the hunk's own text, so the file's
                        // line at this spot is replaced rather than kept.
                        current_pos++;
                        new_lines.Add(hunk_line.Content);
                        break;
                    case HunkLineType.Remove:
                        // A remove line past the end of the file does not extend the span.
                        if (current_pos < result_lines.Count)
                        {
                            current_pos++;
                        }
                        break;
                    case HunkLineType.Add:
                        new_lines.Add(hunk_line.Content);
                        break;
                }
            }

            var hunk_length = current_pos - target_start;

            // A hunk that starts beyond the end of the file is not applied, and no error is
            // raised.
            if (target_start >= 0 && target_start <= result_lines.Count)
            {
                // remove_count is capped so that RemoveRange never reaches past the end of the
                // list.
                var remove_count = Math.Min(hunk_length, result_lines.Count - target_start);
                result_lines.RemoveRange(target_start, remove_count);
                result_lines.InsertRange(target_start, new_lines);
                line_offset += new_lines.Count - remove_count;
            }
        }

        await File.WriteAllLinesAsync(file_patch.FilePath, result_lines, cancellation_token);
        // NewText is built the same way WriteAllLines writes, with each line followed by
        // Environment.NewLine, so it matches the file's new contents.
        return (old_text, string.Concat(result_lines.Select(line => line + Environment.NewLine)));
    }

    public ToolDescriptor Descriptor { get; } = new(
        Name: "ApplyPatch",
        Description: "Apply a unified diff to one or more files.",
        InputSchema: JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "patch": {
                    "type": "string",
                    "description": "Unified diff content (--- a/path, +++ b/path, @@ hunks)"
                }
            },
            "required": ["patch"]
        }
        """).RootElement,
        IsMutating: true,
        RequiresPermission: true,
        ToolCategory.BuiltIn);
}
