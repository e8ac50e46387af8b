using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using CyvaZa.Tui.Clipboard;

namespace CyvaZa.Tui.Input;

// Expands @path tokens in user input into file contents.
// A token like "@Foo/Bar.cs" becomes a labeled fenced code block so
// the model sees the file content along with the rest of the message.
//
// Design decisions:
//   - Path must resolve to an existing file, relative to the working
//     directory or absolute. "@foo" without a valid file is left as-is
//     (the user might be talking about something else).
//   - Max file size 256 KiB — anything larger is suspicious in input.
//   - Language detection from extension via a small table.
//   - If the file looks binary, the token is left as-is and a warning
//     is reported instead of inserting the content.
//
// Semantics:
//   - When allowed, image paths (@foo.png etc.) become model attachments;
//     unsupported image formats are skipped with a warning.
public static class AtFileExpander
{
    private const long MaxFileBytes = 256 * 1024;

    // Text-only entry point (no image attachments). warn is invoked once
    // per failed token explaining what was skipped (file not found, too
    // large, binary, etc.). When warn is null, failures are silent.
    public static string Expand(string user_text, string working_directory, Action<string>? warn = null)
    {
        return ExpandWithAttachments(user_text, working_directory, warn, false).Text;
    }

    public static (string Text, IReadOnlyList<DetectedAttachment> Attachments)
        ExpandWithAttachments(string user_text,
            string working_directory,
            Action<string>? warn = null,
            bool allow_image_attachments = true)
    {
        // Null, empty or '@'-free input is returned unchanged with no attachments, skipping the
        // scan.
        if (string.IsNullOrEmpty(user_text) || !user_text.Contains('@'))
            return (user_text, Array.Empty<DetectedAttachment>());

        var attachments = new List<DetectedAttachment>();
        var sb = new StringBuilder();
        int i = 0;
        while (i < user_text.Length)
        {
            char ch = user_text[i];
            // '@' only opens a token at the start or after whitespace, so "user@host" stays
            // literal.
            bool at_boundary = i == 0 || char.IsWhiteSpace(user_text[i - 1]);
            // A trailing '@' or one followed by whitespace is copied through as an ordinary
            // character.
            if (ch == '@' && at_boundary && i + 1 < user_text.Length
                && !char.IsWhiteSpace(user_text[i + 1]))
            {
                // TryMatch prefers the longest candidate naming an existing file, which lets paths
                // contain spaces. On failure, end stops at the first whitespace after '@'.
                var token = AtFileMatcher.TryMatch(user_text, i, working_directory, out int end);
                if (token is null)
                {
                    // The fallback token is the first whitespace-free run, so TryExpand can still
                    // warn that it was not found.
                    token = user_text[(i + 1)..end];
                }

                // Images are tried first. A HEIC file also returns true (as a skip marker), so it
                // never reaches the text path.
                if (allow_image_attachments && TryAttachImage(token, working_directory, warn, attachments, out var placeholder))
                {
                    sb.Append(placeholder);
                }
                else
                {
                    var expanded = TryExpand(token, working_directory, warn);
                    if (expanded is not null)
                        sb.Append(expanded);
                    else
                        sb.Append(user_text, i, end - i);
                }

                // end is always past i + 1, so the loop always advances.
                i = end;
                continue;
            }

            sb.Append(ch);
            i++;
        }
        return (sb.ToString(), attachments);
    }

    // When the token resolves to an image file, record it as a
    // DetectedAttachment and replace the token with a short marker so
    // the model knows the image exists. HEIC images are skipped with a
    // warning.
    private static bool TryAttachImage(
        string relative_path,
        string working_directory,
        Action<string>? warn,
        List<DetectedAttachment> attachments,
        out string placeholder)
    {
        placeholder = null!;
        string abs = Path.IsPathRooted(relative_path)
            ? relative_path
            : Path.Combine(working_directory, relative_path);
        // A missing file returns false so the text path reports "not found" once.
        if (!File.Exists(abs)) return false;

        string ext = Path.GetExtension(abs).ToLowerInvariant();
        string? media_type = ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".heic" or ".heif" => "image/heic",
            _ => null
        };
        // Non-image extensions fall through to text expansion.
        if (media_type is null) return false;

        if (media_type == "image/heic")
        {
            warn?.Invoke($"@{relative_path}: HEIC requires conversion; please save as PNG before attaching.");
            placeholder = $"[image skipped: {Path.GetFileName(abs)} (HEIC not supported)]";
            return true;
        }

        // GetFullPath normalizes the combined path, e.g. "a/../b.png" becomes an absolute path to
        // b.png.
        attachments.Add(new DetectedAttachment(
            ResolvedPath: Path.GetFullPath(abs),
            MediaType: media_type,
            OriginalToken: $"@{relative_path}"));
        placeholder = $"[image: {Path.GetFileName(abs)}]";
        return true;
    }

    private static string? TryExpand(string relative_path, string working_directory, Action<string>? warn)
    {
        try
        {
            string abs = Path.IsPathRooted(relative_path)
                ? relative_path
                : Path.Combine(working_directory, relative_path);
            if (!File.Exists(abs))
            {
                warn?.Invoke($"@{relative_path} not found");
                return null;
            }

            var info = new FileInfo(abs);
            // Checked on the byte size before reading. A 300,000-byte file warns "292 KiB > 256
            // KiB" (integer division).
            if (info.Length > MaxFileBytes)
            {
                warn?.Invoke($"@{relative_path} is too large ({info.Length / 1024} KiB > {MaxFileBytes / 1024} KiB), not attached");
                return null;
            }

            string content;
            try
            {
                content = File.ReadAllText(abs);
            }
            catch (Exception ex)
            {
                warn?.Invoke($"@{relative_path} could not be read: {ex.Message}");
                return null;
            }

            // Runs on the decoded text, not on raw bytes.
            if (LooksBinary(content))
            {
                warn?.Invoke($"@{relative_path} appears to be binary, not attached");
                return null;
            }

            var lang = ResolveLanguage(relative_path);
            var sb = new StringBuilder();
            // Produces "`src/a.cs`", a newline, "```csharp", the content and a closing "```" with a
            // newline, so the rest of the prompt starts after the fence. The label keeps the path as
            // typed.
            sb.Append('`').Append(relative_path).Append('`').Append('\n');
            sb.Append("```");
            sb.Append(lang);
            sb.Append('\n');
            sb.Append(content);
            // Ensures the closing fence starts on its own line.
            if (!content.EndsWith('\n'))
                sb.Append('\n');
            sb.Append("```\n");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            warn?.Invoke($"@{relative_path} expansion failed: {ex.Message}");
            return null;
        }
    }

    // A crude binary detection: look for a null character in the first 4096 characters.
    private static bool LooksBinary(string content)
    {
        // Only the first 4096 characters are scanned; a NUL after that is not detected.
        int limit = Math.Min(content.Length, 4096);
        for (int i = 0; i < limit; i++)
            if (content[i] == '\0')
                return true;
        return false;
    }

    private static string ResolveLanguage(string path)
    {
        // The extension comes from the token as typed. Unknown extensions yield "", giving a bare
        // fence.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".cs" => "csharp",
            ".ts" => "typescript",
            ".tsx" => "tsx",
            ".js" => "javascript",
            ".jsx" => "jsx",
            ".py" => "python",
            ".rs" => "rust",
            ".go" => "go",
            ".java" => "java",
            ".kt" => "kotlin",
            ".rb" => "ruby",
            ".php" => "php",
            ".c" => "c",
            ".h" => "c",
            ".cc" or ".cpp" or ".cxx" or ".hpp" => "cpp",
            ".swift" => "swift",
            ".sh" or ".zsh" or ".bash" => "bash",
            ".sql" => "sql",
            ".html" => "html",
            ".css" => "css",
            ".scss" or ".sass" => "scss",
            ".json" => "json",
            ".yml" or ".yaml" => "yaml",
            ".toml" => "toml",
            ".xml" => "xml",
            ".md" or ".markdown" => "markdown",
            ".lua" => "lua",
            _ => ""
        };
    }
}
