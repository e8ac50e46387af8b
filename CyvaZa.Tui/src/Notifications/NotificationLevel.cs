namespace CyvaZa.Tui.Notifications;

/// <summary>Picks a toast's colour and glyph.</summary>
public enum NotificationLevel
{
    Info,
    Warning,
    Error,
}
