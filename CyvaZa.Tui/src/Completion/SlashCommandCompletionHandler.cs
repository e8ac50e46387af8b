using CyvaZa.Core.Agent;

namespace CyvaZa.Tui.Completion;

/// <summary>
/// Completes the command word of a "/" line from <see cref="SlashCommandHandler.Commands"/>, the
/// same table the dispatcher and /help use, so the popup never offers a command that is not there.
/// </summary>
public static class SlashCommandCompletionHandler
{
    /// <summary>
    /// Active only while the caret is still in the command word. A word that already names the
    /// single matching command is inactive, so Enter submits it instead of accepting it again.
    /// </summary>
    public static CompletionResult Handle(string text, int caret_index)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith('/')) return CompletionResult.Inactive;
        int word_end = 0;
        while (word_end < text.Length && !char.IsWhiteSpace(text[word_end])) word_end++;
        // Once the caret is past the command word the user is typing arguments.
        if (caret_index > word_end) return CompletionResult.Inactive;

        string word = text[..word_end];
        var items = SlashCommandHandler.Commands
            .Where(c => c.Command.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            .Select(c => new CompletionItem(c.Command, c.Command, c.Description))
            .ToList();
        if (items.Count == 0) return CompletionResult.Inactive;
        if (items.Count == 1 && string.Equals(items[0].ReplacementText, word, StringComparison.OrdinalIgnoreCase))
            return CompletionResult.Inactive;
        return new CompletionResult(true, items, 0, word_end);
    }
}
