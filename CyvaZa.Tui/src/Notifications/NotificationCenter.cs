/*
 * Shows one short-lived toast at a time through a scroll-back sink and removes it once its
 * lifetime has passed. Post renders the message, records it with an expiry time and writes it as a
 * toast, replacing any earlier one. Tick must be called repeatedly to take the toast down after it
 * expires, while Clear takes it down at once. All three share the current-message and expiry
 * fields under one lock, and an injected clock can replace the system UTC time.
 */
using System;
using CyvaZa.Tui.Rendering;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Notifications;

public interface INotificationCenter
{
    void Post(NotificationLevel level, string message, TimeSpan? ttl = null);
    void Clear();
    void Tick();

    /// <summary>
    /// As default interface members, these helpers are reachable only through an
    /// INotificationCenter reference, not through a variable typed as NotificationCenter.
    /// </summary>
    public void Info(string message, TimeSpan? ttl = null)
        => Post(NotificationLevel.Info, message, ttl);
    public void Warn(string message, TimeSpan? ttl = null)
        => Post(NotificationLevel.Warning, message, ttl);
    public void Error(string message, TimeSpan? ttl = null)
        => Post(NotificationLevel.Error, message, ttl);
}

/// <summary>
/// Engine-side toast posting. Routes through an IScrollbackSink. The
/// notification is displayed as a toast above the prompt; it does not
/// pollute scroll-back.
/// </summary>
public sealed class NotificationCenter : INotificationCenter
{
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(3d);

    private readonly IScrollbackSink _sink;
    private readonly Func<DateTime>? _now_override;
    /// <summary>
    /// Null means no toast is showing, so Clear and Tick skip the sink call.
    /// </summary>
    private string? _current_message;
    private NotificationLevel _current_level;
    private DateTime _expires_at_utc;
    private readonly object _lock = new();

    public NotificationCenter(IScrollbackSink sink, Func<DateTime>? now_override = null)
    {
        _sink = sink;
        _now_override = now_override;
    }

    public void Post(NotificationLevel level, string message, TimeSpan? ttl = null)
    {
        var effective_ttl = ttl ?? DefaultTtl;
        // Rendering happens outside the lock, so only the state update and the sink write are
        // serialized.
        var renderable = Render(level, message);
        lock (_lock)
        {
            _current_message = message;
            _current_level = level;
            // With no ttl, a post at time t expires at t+3s: a Tick at t+2s keeps the toast, and
            // one at t+3s or later clears it.
            _expires_at_utc = Now() + effective_ttl;
            _sink.WriteToast(renderable);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            if (_current_message == null)
            {
                return;
            }
            _current_message = null;
            _sink.ClearToast();
        }
    }

    public void Tick()
    {
        lock (_lock)
        {
            if (_current_message == null)
            {
                return;
            }
            if (Now() < _expires_at_utc)
            {
                return;
            }
            _current_message = null;
            _sink.ClearToast();
        }
    }

    private DateTime Now() => _now_override?.Invoke() ?? DateTime.UtcNow;

    private static IRenderable Render(NotificationLevel level, string message)
    {
        // Any level other than Warning or Error, Info included, gets the dim info style.
        var (color, glyph) = level switch
        {
            NotificationLevel.Warning => (ThemeColors.Markup.AccentSoft, "⚠"),
            NotificationLevel.Error => (ThemeColors.Markup.Error, "✖"),
            _ => (ThemeColors.Markup.Dim, "ⓘ"),
        };
        // Escaping keeps square brackets in the message from being read as Spectre markup tags.
        return new Markup($"[{color}]{glyph} {MarkupEscape.For(message)}[/]");
    }
}
