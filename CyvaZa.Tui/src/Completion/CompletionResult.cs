namespace CyvaZa.Tui.Completion;

/// <summary>
/// A completion handler's answer for one buffer state: the candidates and the buffer range
/// (<see cref="ReplaceStart"/>, <see cref="ReplaceLength"/>) an accepted item replaces.
/// </summary>
public sealed record CompletionResult(
    bool IsActive,
    IReadOnlyList<CompletionItem> Items,
    int ReplaceStart,
    int ReplaceLength)
{
    /// <summary>Shared "nothing to complete" result; the popup closes on it.</summary>
    public static readonly CompletionResult Inactive = new(false, Array.Empty<CompletionItem>(), 0, 0);
}

/// <summary>
/// One popup row. <see cref="ReplacementText"/> goes into the buffer on accept, while
/// <see cref="DisplayLabel"/> and the optional <see cref="Description"/> are only shown.
/// </summary>
public sealed record CompletionItem(string ReplacementText, string DisplayLabel, string? Description);
