namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Holds a collapsed tool call group for later expansion.
/// </summary>
internal sealed record CollapsedEntry(List<string> FullLines);
