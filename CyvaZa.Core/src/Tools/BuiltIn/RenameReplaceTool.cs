/*
 * Applies a list of case-sensitive replacement pairs across a directory tree in three passes that
 * must run in order: directory paths, then file names, then file contents. Each pass lists the
 * tree afresh, so the later passes see the paths produced by the directory pass. A failure on a
 * single item is recorded as a message and the run carries on. The result is an error only when
 * nothing changed and at least one failure was recorded. Paths in .git folders are skipped in
 * every pass, and rename targets must lie strictly below the chosen directory.
 */
using System.Text;
using CyvaZa.Core.Tools;

namespace CyvaZa.Core.Tools.BuiltIn;

/// <summary>
/// Bulk rename across a directory tree: renames directories (inside-out), renames files, and
/// replaces text in file contents. Case-sensitive. Excludes .git, binary files, and non-text.
/// </summary>
public sealed class RenameReplaceTool : ITool
{
    static readonly System.Text.Json.JsonElement Schema = System.Text.Json.JsonDocument.Parse("""
{
    "type": "object",
    "properties": {
        "directory": { "type": "string", "description": "Target directory (absolute or relative to working dir). Defaults to working directory." },
        "replacements": {
            "type": "array",
            "description": "Replacement pairs to apply across directory names, file names, and file contents. Case-sensitive.",
            "items": {
                "type": "object",
                "properties": {
                    "old": { "type": "string", "description": "Text to find" },
                    "new": { "type": "string", "description": "Text to replace with" }
                },
                "required": ["old", "new"]
            }
        }
    },
    "required": ["replacements"]
}
""").RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "RenameReplace",
        Description: "Bulk rename across a directory tree: renames directories (inside-out), renames files, and replaces text in file contents. Excludes .git directories and binary files. Case-sensitive.",
        InputSchema: Schema, IsMutating: true, Category: ToolCategory.BuiltIn);

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement input, IToolContext context,
        CancellationToken cancellation_token)
    {
        // ParseReplacements returns null when the property is missing or is not an array. It
        // silently drops items lacking 'old' or 'new', so an array of only incomplete items also
        // ends up here as empty.
        var replacements = ParseReplacements(input);
        if (replacements == null || replacements.Length == 0)
            return Task.FromResult(new ToolResult(
                "replacements must be a non-empty array of {old, new} pairs", IsError: true, IsRecoverable: true));

        // An empty 'old' is refused because string.Replace throws ArgumentException for an empty
        // search value, and equal old and new would do nothing. All pairs are checked before any
        // disk change, so one bad pair rejects the whole request.
        foreach (var (old, nw) in replacements)
        {
            if (string.IsNullOrEmpty(old))
                return Task.FromResult(new ToolResult(
                    "each replacement must have a non-empty 'old' value", IsError: true, IsRecoverable: true));

            if (old == nw)
                return Task.FromResult(new ToolResult(
                    $"replacement 'old' and 'new' must differ: \"{old}\"", IsError: true, IsRecoverable: true));
        }

        // A missing, null or blank directory means the working directory, and a relative one is
        // resolved against it. It is then held inside the working directory using the same
        // trailing-separator prefix check.
        var directory = input.TryGetProperty("directory", out var dirEl)
            && dirEl.GetString() is { } d && !string.IsNullOrWhiteSpace(d)
            ? d : context.WorkingDirectory;

        if (!Path.IsPathRooted(directory))
            directory = Path.Combine(context.WorkingDirectory, directory);

        directory = Path.GetFullPath(directory);

        var root = Path.GetFullPath(context.WorkingDirectory);
        if (!directory.StartsWith(root + Path.DirectorySeparatorChar) && directory != root)
            return Task.FromResult(new ToolResult(
                    $"Access denied: path is outside the working directory: {directory}", IsError: true, IsRecoverable: true));

        if (!Directory.Exists(directory))
            return Task.FromResult(new ToolResult(
                    $"Directory does not exist: {directory}", IsError: true, IsRecoverable: true));

        try
        {
            var renamedDirs = new List<string>();
            var renamedFiles = new List<string>();
            var updatedFiles = new List<string>();
            var errors = new List<string>();

            // The order matters. Directories go first, so the file pass lists the already moved
            // tree and only has to change names. Contents go last, so files are read at their
            // final paths.
            RenameDirectories(directory, replacements, renamedDirs, errors);
            RenameFiles(directory, replacements, renamedFiles, errors);
            ReplaceFileContents(directory, replacements, updatedFiles, errors);

            var sb = new StringBuilder();
            sb.AppendLine($"Renamed {renamedDirs.Count} directories, {renamedFiles.Count} files. Updated content in {updatedFiles.Count} files.");

            if (renamedDirs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Directories:");
                foreach (var dir in renamedDirs)
                    sb.AppendLine($"  {dir}");
            }

            if (renamedFiles.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Files:");
                foreach (var file in renamedFiles)
                    sb.AppendLine($"  {file}");
            }

            if (updatedFiles.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Content updated:");
                foreach (var file in updatedFiles)
                    sb.AppendLine($"  {file}");
            }

            if (errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Errors:");
                foreach (var err in errors)
                    sb.AppendLine($"  {err}");
            }

            var output = sb.ToString();
            var outputTruncated = false;

            // The cap compares the string's character count with ToolConstants.MaxOutputBytes, and
            // the note shows that limit divided by 1000 as KB.
            if (output.Length > ToolConstants.MaxOutputBytes)
            {
                output = output[..ToolConstants.MaxOutputBytes] + $"\n[Output truncated to {ToolConstants.MaxOutputBytes / 1000}KB]";
                outputTruncated = true;
            }

            // Partial success counts as success. For example, 3 files renamed plus 1 failure gives
            // IsError false, with the failure listed under Errors.
            var isError = renamedDirs.Count == 0 && renamedFiles.Count == 0
                && updatedFiles.Count == 0 && errors.Count > 0;

            return Task.FromResult(new ToolResult(output, IsError: isError, WasTruncated: outputTruncated));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult(
                $"Error during rename/replace ({ex.GetType().Name}): {ex.Message}", IsError: true));
        }
    }

    /// <summary>
    /// Sorting by descending path length puts every directory ahead of its ancestors, because a
    /// descendant's path always extends its parent's. A child is therefore moved before the parent
    /// whose path prefix it shares.
    /// </summary>
    private static void RenameDirectories(string directory,
        (string Old, string New)[] replacements, List<string> renamed, List<string> errors)
    {
        // Collect directories deepest-first
        var dirs = Directory.GetDirectories(directory, "*", SearchOption.AllDirectories)
            .Where(IsNotGitPath)
            .OrderByDescending(o => o.Length)
            .ToArray();

        foreach (var dir in dirs)
        {
            // Only the part below the target directory is renamed
            var newPath = dir[directory.Length..];
            // Pairs apply in sequence, each to the previous result: with (a→b) then (b→c), 'a'
            // ends as 'c'. The whole relative path is rewritten, so with foo→baz, /w/foo/sub_foo
            // goes straight to /w/baz/sub_baz. When /w/foo is handled later, its remaining
            // contents are merged into the existing /w/baz.
            foreach (var (old, nw) in replacements)
                newPath = newPath.Replace(old, nw);
            // GetFullPath collapses any '..' a new text introduces, and IsBelow then refuses a
            // target that escapes the directory or equals it.
            newPath = Path.GetFullPath(directory + newPath);

            if (newPath == dir)
                continue;

            if (!IsBelow(directory, newPath))
            {
                errors.Add($"Directory rename failed: {dir} (target is outside {directory}: {newPath})");
                continue;
            }

            try
            {
                // Rename: create target dir, move contents, delete old dir
                Directory.CreateDirectory(newPath);

                foreach (var subDir in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
                {
                    var newSub = newPath + subDir[dir.Length..];
                    if (!Directory.Exists(newSub))
                        Directory.CreateDirectory(newSub);
                }

                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var newFile = newPath + file[dir.Length..];
                    // Overwrite is on, so a same-named file already at the target, for example
                    // after a merge into an existing folder, is replaced.
                    File.Move(file, newFile, true);
                }

                // Delete old dirs deepest-first
                foreach (var subDir in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)
                    .OrderByDescending(o => o.Length))
                    Directory.Delete(subDir);

                // The non-recursive deletes throw if anything remains, and the catch then records
                // this folder as failed.
                Directory.Delete(dir);

                renamed.Add($"{dir} → {newPath}");
            }
            catch (Exception ex)
            {
                errors.Add($"Directory rename failed: {dir} ({ex.GetType().Name}: {ex.Message})");
            }
        }
    }

    /// <summary>
    /// Runs after RenameDirectories, so its listing already reflects renamed folders.
    /// </summary>
    private static void RenameFiles(string directory,
        (string Old, string New)[] replacements, List<string> renamed, List<string> errors)
    {
        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);

        foreach (var file in files)
        {
            if (!IsNotGitPath(file))
                continue;

            // Only the file name is renamed: its directories were renamed in the earlier pass, and
            // a new text that contains the old one would otherwise rename them a second time
            var newPath = Path.GetFileName(file);
            foreach (var (old, nw) in replacements)
                newPath = newPath.Replace(old, nw);
            // The file's own folder path is kept unchanged. If a new text contains a separator,
            // the new name can point into a subfolder, which is created below if missing.
            newPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, newPath));

            if (newPath == file)
                continue;

            if (!IsBelow(directory, newPath))
            {
                errors.Add($"File rename failed: {file} (target is outside {directory}: {newPath})");
                continue;
            }

            try
            {
                var newDir = Path.GetDirectoryName(newPath);
                if (newDir != null && !Directory.Exists(newDir))
                    Directory.CreateDirectory(newDir);

                // Overwrite is on, so an existing file with the target name is replaced.
                File.Move(file, newPath, true);
                renamed.Add($"{file} → {newPath}");
            }
            catch (Exception ex)
            {
                errors.Add($"File rename failed: {file} ({ex.GetType().Name}: {ex.Message})");
            }
        }
    }

    private static void ReplaceFileContents(string directory,
        (string Old, string New)[] replacements, List<string> updated, List<string> errors)
    {
        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);

        foreach (var file in files)
        {
            if (!IsNotGitPath(file))
                continue;

            try
            {
                var bytes = File.ReadAllBytes(file);

                // Skip binary files (check for null bytes in first 1KB)
                var sample = bytes.AsSpan(0, Math.Min(1024, bytes.Length));
                // The cut-off is more than two zero bytes in the first 1024, so one or two stray
                // zeros still count as text. A zero-length file gives an empty sample and passes.
                if (sample.Count((byte)0) > 2)
                    continue;

                // The file is read a second time as text; the raw bytes above are used only for
                // the binary check and the BOM test.
                var content = File.ReadAllText(file);
                var newContent = content;

                foreach (var (old, nw) in replacements)
                    newContent = newContent.Replace(old, nw);

                // Unchanged files are neither rewritten nor listed.
                if (newContent == content)
                    continue;

                // Preserve UTF-8 BOM if present
                if (bytes.Length >= 3 && bytes.AsSpan(0, 3).SequenceEqual(Utf8Preamble))
                {
                    // ReadAllText drops a leading UTF-8 BOM from the text, so it is written back
                    // here explicitly. Every other file is written as UTF-8 without a BOM.
                    var bom = Utf8Preamble;
                    var body = Encoding.UTF8.GetBytes(newContent);
                    var result = new byte[bom.Length + body.Length];
                    bom.CopyTo(result, 0);
                    body.CopyTo(result, bom.Length);
                    File.WriteAllBytes(file, result);
                }
                else
                {
                    File.WriteAllBytes(file, Encoding.UTF8.GetBytes(newContent));
                }

                updated.Add(file);
            }
            catch (Exception ex)
            {
                errors.Add($"Content replace failed: {file} ({ex.GetType().Name}: {ex.Message})");
            }
        }
    }

    /// <summary>
    /// True only for strict descendants, compared ordinally. With base /w, /w/a passes, while /w
    /// itself and /w2/a fail. A base already ending in a separator, such as a drive root, is used
    /// as the prefix unchanged.
    /// </summary>
    private static bool IsBelow(string baseDir, string fullPath)
    {
        var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) && fullPath.Length > prefix.Length;
    }

    /// <summary>
    /// Excludes a path that is a .git folder or lies inside one. Names that only start with .git,
    /// such as .gitignore or .github, are still processed.
    /// </summary>
    private static bool IsNotGitPath(string path) =>
        !path.EndsWith(Path.DirectorySeparatorChar + ".git") &&
        !path.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar);

    /// <summary>
    /// Keeps the array order, which matters because the pairs are applied one after another.
    /// </summary>
    private static (string Old, string New)[]? ParseReplacements(System.Text.Json.JsonElement input)
    {
        if (!input.TryGetProperty("replacements", out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Array)
            return null;

        var pairs = new List<(string Old, string New)>();

        foreach (var item in el.EnumerateArray())
        {
            var old = item.TryGetProperty("old", out var o) ? o.GetString() : null;
            var nw = item.TryGetProperty("new", out var n) ? n.GetString() : null;

            if (old != null && nw != null)
                pairs.Add((old, nw));
        }

        return pairs.ToArray();
    }

    /// <summary>
    /// The UTF-8 byte order mark, compared against the start of each rewritten file.
    /// </summary>
    private static readonly byte[] Utf8Preamble = Encoding.UTF8.GetPreamble();
}
