using CyvaZa.Tui.Modal;
using CyvaZa.Core.Session;
using CyvaZa.Tui.Modal.Primitives;

namespace CyvaZa.Tui.Input;

/// <summary>
/// Arrow-key picker over a list of sessions. Type to filter, Enter to resume,
/// Esc cancels. A thin wrapper over PickerModal.
/// </summary>
public sealed class SessionPicker : ITuiModal<SessionRecord>
{
    private readonly PickerModal<SessionRecord> _inner;

    public SessionPicker(IReadOnlyList<SessionRecord> sessions)
    {
        _inner = new PickerModal<SessionRecord>(
            title: "Resume session",
            items: sessions,
            formatter: FormatRow,
            empty_message: "No sessions found.",
            max_width: 60,
            hint: "↑↓ select  Enter resume  Esc cancel");
    }

    public string Title => _inner.Title;
    public Task<SessionRecord?> ShowAsync(IModalContext ctx, CancellationToken ct) => _inner.ShowAsync(ctx, ct);

    /// <summary>
    /// Builds one picker row: last-active time, title, and cost only when above zero.
    /// </summary>
    private static string FormatRow(SessionRecord s)
    {
        var last = s.LastActiveAt.ToString("MMM d HH:mm");
        // A null title shows as "(untitled)" so every row still has text after the timestamp.
        var title = s.Title ?? "(untitled)";
        // The cost is shown to two decimals, so 0.004 would show as $0.00 even though it is above
        // zero.
        var cost = s.TotalCostUsd > 0 ? $"  ${s.TotalCostUsd:F2}" : "";
        return $"{last}  {title}{cost}";
    }
}
