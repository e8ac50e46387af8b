using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace CyvaZa.Tui.Completion;

/// <summary>File reference completion handler — triggers on "@" characters.
/// Searches the workspace for matching files via Microsoft.Extensions.FileSystemGlobbing.
/// Results capped at 20 candidates for UI responsiveness.</summary>
public sealed class FileReferenceCompletionHandler
{
    private readonly string _working_directory;

    public FileReferenceCompletionHandler(string working_directory)
    {
        _working_directory = working_directory;
    }

    /// <summary>Checks if the text before the caret contains an "@" trigger and returns
    /// completion items matching the query after "@".</summary>
    public CompletionResult Handle(string text, int caret_position)
    {
        int at_index = FindAtTrigger(text, caret_position);
        if (at_index < 0) return CompletionResult.Inactive;
        // The "@" must lie before the caret for a query to exist.
        if (at_index >= caret_position) return CompletionResult.Inactive;

        // Example: text "see @src/Fo" with caret 11 gives at_index 4 and query "src/Fo".
        string query = text[(at_index + 1)..caret_position];
        List<CompletionItem> matches = SearchFiles(query);

        if (matches.Count == 0) return CompletionResult.Inactive;
        // A query that already names the one match is done, so Enter sends instead of accepting it
        // again (the same rule as the slash completion).
        if (matches.Count == 1 && matches[0].DisplayLabel == query) return CompletionResult.Inactive;

        return new CompletionResult(
            IsActive: true,
            Items: matches,
            ReplaceStart: at_index,
            ReplaceLength: caret_position - at_index);
    }

    /// <summary>Scans backward from the caret to find an "@" within the current word.</summary>
    private static int FindAtTrigger(string text, int caret)
    {
        // A caret of 0 skips the loop and falls through to the position-0 check.
        for (int i = caret - 1; i >= 0; i--)
        {
            if (text[i] == '@')
            {
                return i;
            }
            if (text[i] == ' ' || text[i] == '\n' || text[i] == '\r')
            {
                // Check if this whitespace precedes an "@"
                if (i + 1 < text.Length && text[i + 1] == '@') return i + 1;
                return -1;
            }
        }
        // "@" at position 0 with no preceding whitespace
        if (text.Length > 0 && text[0] == '@') return 0;
        return -1;
    }

    /// <summary>Searches the workspace for files matching the query using Microsoft.Extensions.FileSystemGlobbing.
    /// Builds a glob pattern from the query and walks the directory tree.</summary>
    private List<CompletionItem> SearchFiles(string query)
    {
        var results = new List<CompletionItem>();

        try
        {
            // Build a glob pattern: **/*query* for substring matching
            string pattern = string.IsNullOrEmpty(query) ? "**/*" : $"**/*{query}*";
            var matcher = new Matcher();
            matcher.AddInclude(pattern);
            matcher.AddExclude("**/bin/**");
            matcher.AddExclude("**/obj/**");
            matcher.AddExclude("**/.git/**");
            matcher.AddExclude("**/node_modules/**");
            matcher.AddExclude("**/.vs/**");

            var dir_info = new DirectoryInfoWrapper(new DirectoryInfo(_working_directory));
            // Executes the full walk before the 20-item cap applies; the cap limits results, not
            // traversal.
            var found = matcher.Execute(dir_info);

            foreach (FilePatternMatch match in found.Files)
            {
                // At most 20 candidates are returned; which 20 depends on enumeration order.
                if (results.Count >= 20) break;
                // Relative path from workspace root including "@" prefix
                string relative = "@" + match.Path;
                results.Add(new CompletionItem(relative, match.Path, null));
            }
        }
        catch (Exception)
        {
            // Glob matching can fail on restricted directories — return partial results
        }

        return results;
    }
}
