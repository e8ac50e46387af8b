/*
 * Finds the longest span after an '@' that names an existing file, so paths containing spaces can
 * still match. The text is scanned up to a line break, another '@' or 256 characters. That span is
 * then shortened from the end, one whitespace-separated word at a time, until a candidate
 * resolves.
 */
using System;
using System.IO;

namespace CyvaZa.Tui.Input;

internal static class AtFileMatcher
{
    public const int MaxCandidateChars = 256;

    public static string? TryMatch(string text, int at_index, string working_directory, out int end_index)
    {
        end_index = at_index + 1;
        if (at_index >= text.Length || text[at_index] != '@')
            return null;

        int limit = at_index + 1;
        while (limit < text.Length)
        {
            char ch = text[limit];
            if (ch == '\n' || ch == '\r' || ch == '@') break;
            // The loop stops once the span after '@' reaches 256 characters.
            if (limit - at_index > MaxCandidateChars) break;
            limit++;
        }
        if (limit <= at_index + 1) return null;

        // Example: for "@my notes.txt please", where only "my notes.txt" exists, the full span
        // fails. The cursor then moves to the space before "please", and the shorter candidate
        // matches.
        int cursor = limit;
        while (cursor > at_index + 1)
        {
            var candidate = text[(at_index + 1)..cursor].TrimEnd();
            if (candidate.Length > 0 && Resolves(candidate, working_directory))
            {
                end_index = at_index + 1 + candidate.Length;
                return candidate;
            }
            cursor = PreviousWhitespace(text, at_index + 1, cursor);
        }

        // When nothing resolves, end_index still covers the non-whitespace run after '@', so the
        // caller can handle it as a plain token.
        end_index = at_index + 1;
        while (end_index < text.Length && !char.IsWhiteSpace(text[end_index]))
            end_index++;
        return null;
    }

    private static int PreviousWhitespace(string text, int min_exclusive, int upper)
    {
        for (int i = upper - 1; i > min_exclusive; i--)
        {
            if (char.IsWhiteSpace(text[i]))
                return i;
        }
        // Returning min_exclusive ends the caller's shortening loop.
        return min_exclusive;
    }

    private static bool Resolves(string relative_or_absolute, string working_directory)
    {
        try
        {
            string abs = Path.IsPathRooted(relative_or_absolute)
                ? relative_or_absolute
                : Path.Combine(working_directory, relative_or_absolute);
            return File.Exists(abs);
        }
        catch
        {
            return false;
        }
    }
}
