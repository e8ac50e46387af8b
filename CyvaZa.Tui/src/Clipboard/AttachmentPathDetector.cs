namespace CyvaZa.Tui.Clipboard;

/// <summary>
/// A file path the user typed that resolves to an existing image file.
/// </summary>
public sealed record DetectedAttachment(string ResolvedPath, string MediaType, string OriginalToken);

/// <summary>
/// Outcome of running <see cref="AttachmentPathDetector.ExtractAndStrip"/>:
/// the input with dragged image paths removed (so the model doesn't see
/// the path both as text AND as an attachment), plus the structured list
/// of attachments to forward alongside the cleaned prompt.
/// </summary>
public sealed record AttachmentExtraction(
    string StrippedInput,
    IReadOnlyList<DetectedAttachment> Attachments,
    IReadOnlyList<string> HeicWarnings);

/// <summary>
/// Pure scanner that finds drag-pasted image paths in a user's input and
/// strips them from the typed text. Drag-and-drop in terminal emulators
/// pastes the file path as text (unbracketed, unquoted, space-separated).
/// </summary>
/// <remarks>
/// <para>
/// <b>Recognized path forms.</b> <c>file://</c> URIs, absolute
/// (<c>/Users/me/foo.png</c>), home-prefix (<c>~/Desktop/foo.png</c>),
/// and paths relative to the working directory. Single-quoted and
/// double-quoted forms are recognized as standalone tokens. The match
/// must terminate at a whitespace boundary or end-of-string.
/// Backslash-escaped spaces are NOT supported — quoting or whitespace
/// boundary keeps the detection unambiguous.
/// </para>
/// <para>
/// <b>File existence check.</b> Each candidate token is
/// <see cref="System.IO.Path.GetFullPath(string)"/>-normalized and
/// checked against <see cref="System.IO.File.Exists(string)"/>. Tokens
/// that don't resolve to a real file are left in the input untouched —
/// the user can still type a path as plain text and have the model
/// reason about it.
/// </para>
/// <para>
/// <b>Extension filter.</b> Recognized image extensions: PNG, JPG,
/// JPEG, GIF, WebP, BMP, HEIC, HEIF. Other extensions
/// (.txt, .pdf, .exe, …) are left in the input — the model already has
/// its read_file tool for those.
/// </para>
/// <para>
/// Pure function — no I/O beyond file-existence checks. Easy to unit-test.
/// </para>
/// </remarks>
public static class AttachmentPathDetector
{
    /// <summary>
    /// Extensions we'll surface as attachments. The model receives the
    /// raw bytes, so the API's media_type whitelist matters:
    /// PNG/JPEG/GIF/WebP are universally accepted. HEIC is not in this
    /// list — it is skipped with a warning.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

    /// <summary>HEIC/HEIF — recognized but skipped (Apple-only format, needs transcoding).</summary>
    private static readonly string[] HeicExtensions = { ".heic", ".heif" };

    /// <summary>
    /// Scan <paramref name="input"/> for drag-pasted image paths. Returns
    /// the cleaned input (path tokens removed, result trimmed) and the
    /// structured list of detected attachments. HEIC paths/URIs are
    /// surfaced as warnings (their resolved paths) and LEFT IN THE TEXT —
    /// the model can still process the textual path if it wants to
    /// reason about the file.
    /// </summary>
    /// <param name="input">Raw user input from <c>PromptEditor.Submit()</c>.</param>
    /// <param name="working_directory">
    /// Project root for resolving relative paths. Most drag-and-drop
    /// actions paste absolute paths, but file-browser plugins sometimes
    /// emit <c>./subdir/foo.png</c>.
    /// </param>
    public static AttachmentExtraction ExtractAndStrip(string input, string working_directory)
    {
        // Null or whitespace-only input is returned as given, untrimmed, with empty attachment and
        // warning lists.
        if (string.IsNullOrWhiteSpace(input))
            return new AttachmentExtraction(input, Array.Empty<DetectedAttachment>(), Array.Empty<string>());

        var attachments = new List<DetectedAttachment>();
        var warnings = new List<string>();
        // The output is never longer than the input, so the input length is enough capacity.
        var stripped = new System.Text.StringBuilder(input.Length);

        // Tokenize by whitespace, KEEPING the delimiters so the output
        // reconstructs the original spacing for non-attachment tokens.
        foreach (var token in TokenizeWithWhitespace(input))
        {
            // Whitespace runs are copied verbatim so the spacing between kept tokens survives.
            if (string.IsNullOrWhiteSpace(token))
            {
                stripped.Append(token);
                continue;
            }

            // Strip surrounding quotes (shell-style) for path resolution
            // but remember the original token so StrippedInput stays sane.
            var trimmed = token.Trim();
            var unquoted = StripSurroundingQuotes(trimmed);

            // Resolve to an absolute path if it's path-shaped. Absolute,
            // home-prefixed, `file://` URI and relative tokens are
            // recognized. Prose before a path is separated by whitespace,
            // so the tokenizer naturally gives us a clean standalone token.
            var resolved = TryResolvePath(unquoted, working_directory);
            // Tokens that don't resolve, or that resolve to a non-image file, stay in the text
            // exactly as typed.
            if (resolved is null || !TryGetImageMediaType(resolved, out var mediaType, out var isHeic))
            {
                stripped.Append(token);
                continue;
            }

            if (isHeic)
            {
                // The warning holds the resolved full path rather than the typed token.
                warnings.Add(resolved);
                stripped.Append(token); // keep it in the text so user sees the path
                continue;
            }

            // OriginalToken keeps any quotes, so a quoted path is recorded with its quotes still
            // on.
            attachments.Add(new DetectedAttachment(resolved, mediaType, trimmed));

            // Drop the path text itself, keeping only whitespace the token
            // carried, so the image reaches the model as an attachment.
            var leading = CountLeading(token, char.IsWhiteSpace);
            var trailing = CountTrailing(token, char.IsWhiteSpace);
            stripped.Append(token, 0, leading);
            stripped.Append(token, token.Length - trailing, trailing);
        }

        // Trimming removes the gaps left by paths at either end, but interior gaps stay. "see
        // /tmp/a.png now" becomes "see  now", with two spaces.
        return new AttachmentExtraction(
            StrippedInput: stripped.ToString().Trim(),
            Attachments: attachments,
            HeicWarnings: warnings);
    }

    /// <summary>
    /// Tokenize <paramref name="input"/> into alternating whitespace and
    /// non-whitespace chunks, PRESERVING every character (so the caller
    /// can reconstruct the original string exactly). Concatenating the
    /// yielded chunks gives back the input.
    /// </summary>
    private static IEnumerable<string> TokenizeWithWhitespace(string input)
    {
        // Chunks alternate strictly between whitespace and non-whitespace runs. "a  b" yields "a",
        // "  ", "b".
        int i = 0;
        while (i < input.Length)
        {
            int start = i;
            bool wsKind = char.IsWhiteSpace(input[i]);
            while (i < input.Length && char.IsWhiteSpace(input[i]) == wsKind)
                i++;
            yield return input.Substring(start, i - start);
        }
    }

    /// <summary>
    /// Strip a single surrounding <c>"</c> or <c>'</c> pair from a token.
    /// Only one pair is removed — terminal drag-and-drop emits at most
    /// one quote pair.
    /// </summary>
    private static string StripSurroundingQuotes(string s)
    {
        // Both ends must carry the same quote character, so a mismatched pair is left alone. A
        // token that is just two quotes becomes "", which TryResolvePath rejects.
        if (s.Length >= 2 && (s[0] == '"' || s[0] == '\''))
        {
            var last = s[^1];
            if (last == s[0])
                return s.Substring(1, s.Length - 2);
        }
        return s;
    }

    /// <summary>
    /// Resolve a token to an absolute file path, or return <c>null</c>
    /// when it doesn't point to an existing file. Handles four shapes:
    /// <c>file://</c> URIs (e.g.
    /// <c>file:///Users/me/Pictures/screenshot.png</c>, as pasted from
    /// Finder), absolute (<c>/Users/me/foo.png</c>), home-prefix
    /// (<c>~/Desktop/foo.png</c>), and paths relative to
    /// <paramref name="working_directory"/> (<c>./foo.png</c>).
    ///
    /// The URI form is decoded to a local path, which must exist like the
    /// others.
    /// </summary>
    private static string? TryResolvePath(string token, string working_directory)
    {
        // An empty token, such as what remains from a bare pair of quotes, is never a path.
        if (string.IsNullOrEmpty(token))
            return null;

        // file:// URI shape (drag from Finder, paste of copied image).
        // Preserves the FULL path — does not truncate. URL-decodes the
        // path component to handle e.g. `file:///path/with%20space.png`.
        if (token.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(token);
                if (!uri.IsFile)
                    return null;
                // LocalPath unescapes percent-encoding, so "%20" in the URI becomes a space in the
                // returned path.
                var full = Path.GetFullPath(uri.LocalPath);
                return File.Exists(full) ? full : null;
            }
            catch (UriFormatException)
            {
                // A malformed URI counts as not a path, and the token stays in the text.
                return null;
            }
        }

        // ~/… home-prefix shape (also used by terminal drag-and-drop on
        // some macOS terminals that abbreviate the home directory).
        if (token.StartsWith("~/", StringComparison.Ordinal) || token == "~")
        {
            // A bare "~" expands to the home directory itself. File.Exists is false for
            // directories, so it resolves to null. Forms like "~other/x.png" are not expanded and
            // fall through to relative resolution.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var expanded = token.Length == 1
                ? home
                : Path.Combine(home, token.Substring(2));
            return File.Exists(expanded) ? Path.GetFullPath(expanded) : null;
        }

        // Rooted tokens are checked as typed, without the working directory. GetFullPath then
        // normalizes segments such as "..".
        if (Path.IsPathRooted(token))
        {
            if (!File.Exists(token))
                return null;
            return Path.GetFullPath(token);
        }

        // The token is taken relative to working_directory, not the process's current directory.
        // "./sub/a.png" resolves under the project root.
        var relative = Path.Combine(working_directory, token);
        return File.Exists(relative) ? Path.GetFullPath(relative) : null;
    }

    /// <summary>Map a file extension to a MIME type the API accepts.</summary>
    internal static bool TryGetImageMediaType(string path, out string? media_type, out bool is_heic)
    {
        // Lower-casing lets "SHOT.PNG" match. A path with no extension gives "", which matches
        // neither list.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        is_heic = false;
        if (HeicExtensions.Contains(ext))
        {
            // HEIC returns true so the caller can tell it apart from unrecognized files and raise
            // a warning instead of silently keeping the token.
            media_type = "image/heic"; // recognized but not transcoded
            is_heic = true;
            return true;
        }
        if (!ImageExtensions.Contains(ext))
        {
            media_type = null;
            return false;
        }
        media_type = ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream",
        };
        return true;
    }

    private static int CountLeading(string s, Predicate<char> pred)
    {
        int i = 0;
        while (i < s.Length && pred(s[i])) i++;
        return i;
    }

    private static int CountTrailing(string s, Predicate<char> pred)
    {
        int i = 0;
        while (i < s.Length && pred(s[^(1 + i)])) i++;
        return i;
    }
}
