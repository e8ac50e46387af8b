using System.Text.Json;

namespace CyvaZa.Core.Tools;

/// <summary>
/// Builds specifier strings for permission matching.
/// E.g. "Bash(git push --force)", "Edit(/path/to/file.cs)", "Write"
/// </summary>
public static class ToolSpecifier
{
    /// <summary>
    /// Tools without a recognised argument fall back to the bare name, so a pattern like "Write"
    /// still matches them.
    /// </summary>
    public static string BuildSpecifier(ToolDescriptor tool, JsonElement input)
    {
        if (tool.Name == "Bash" && input.TryGetProperty("command", out var cmd))
            return $"Bash({cmd.GetString()})";

        if ((tool.Name == "Read" || tool.Name == "Write" || tool.Name == "Edit")
            && input.TryGetProperty("file_path", out var fp))
            return $"{tool.Name}({fp.GetString()})";

        if (tool.Name == "WebFetch" && input.TryGetProperty("url", out var url))
            return $"WebFetch({url.GetString()})";

        if (tool.Name == "RenameReplace" && input.TryGetProperty("directory", out var rrDir))
            return $"RenameReplace({rrDir.GetString()})";

        return tool.Name;
    }

    /// <summary>Short display string shown in approval dialog.</summary>
    public static string FormatDisplay(ToolDescriptor tool, JsonElement input)
    {
        if (tool.Name == "Bash" && input.TryGetProperty("command", out var cmd))
        {
            var c = cmd.GetString() ?? "command";
            // Keeps the text at 80 characters or fewer; a 100-character command becomes its first
            // 77 characters plus "...", 80 in all.
            var truncated = c.Length > 80 ? c[..77] + "..." : c;
            return $"Bash: {truncated}";
        }

        if ((tool.Name == "Write" || tool.Name == "Edit") && input.TryGetProperty("file_path", out var fp))
            return $"{tool.Name}: {fp.GetString()}";

        return tool.Name;
    }

    /// <summary>
    /// Simple glob-style matching where * is wildcard.
    /// Uses two-pointer algorithm instead of regex to prevent ReDoS from
    /// patterns with many consecutive wildcards or long multibyte inputs.
    /// </summary>
    public static bool WildcardMatch(string input, string pattern)
    {
        int inputPos = 0;
        int patternPos = 0;
        int starPos = -1;     // last seen '*' position in pattern
        int matchPos = -1;    // position in input we're resuming from

        while (inputPos < input.Length)
        {
            // A '?' in the pattern consumes exactly one input character.
            if (patternPos < pattern.Length && (pattern[patternPos] == input[inputPos] || pattern[patternPos] == '?'))
            {
                inputPos++;
                patternPos++;
            }
            else if (patternPos < pattern.Length && pattern[patternPos] == '*')
            {
                // Remembers the star and first tries it as matching nothing; matchPos marks where
                // the input resumes when this fails.
                starPos = patternPos;
                matchPos = inputPos;
                patternPos++;
            }
            else if (starPos >= 0)
            {
                // Backtrack: advance past the star and resume matching
                patternPos = starPos + 1;
                // Widens the last star by one more input character, so "a*c" against "abbc"
                // retries from the first "b", then the second.
                matchPos++;
                inputPos = matchPos;
            }
            else
            {
                // A mismatch with no earlier star cannot be recovered.
                return false;
            }
        }

        // Consume trailing stars in pattern
        while (patternPos < pattern.Length && pattern[patternPos] == '*')
            patternPos++;

        // An empty input matches only a pattern made entirely of stars, including the empty
        // pattern.
        return patternPos == pattern.Length;
    }
}
