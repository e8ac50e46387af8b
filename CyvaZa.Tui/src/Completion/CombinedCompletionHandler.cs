using System;

namespace CyvaZa.Tui.Completion;

/// <summary>Composes <see cref="SlashCommandCompletionHandler"/> and
/// <see cref="FileReferenceCompletionHandler"/> so the loop holds one completion seam.
/// Routing: text starting with "/" → slash; text with "@" → file; otherwise inactive.</summary>
public sealed class CombinedCompletionHandler
{
    private readonly FileReferenceCompletionHandler _file_handler;

    public CombinedCompletionHandler(string working_directory)
    {
        _file_handler = new FileReferenceCompletionHandler(working_directory);
    }

    /// <summary>Routes to the appropriate handler based on text content.</summary>
    public CompletionResult Handle(string text, int caret_index)
    {
        // Null and empty text are inactive before any routing.
        if (string.IsNullOrEmpty(text)) return CompletionResult.Inactive;
        // A leading "/" wins even if the text also contains "@".
        if (text.StartsWith('/')) return SlashCommandCompletionHandler.Handle(text, caret_index);
        if (text.Contains('@')) return _file_handler.Handle(text, caret_index);
        return CompletionResult.Inactive;
    }
}
