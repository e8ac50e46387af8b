/*
 * Splits a stream of console keys into three kinds of event: ordinary keys, pasted text framed by
 * the terminal's ESC[200~ and ESC[201~ markers, and flushes of keys held while a start marker was
 * only partly matched. A four-state machine driven by Process decides which keys pass through,
 * which are held and which become paste text. Tick must be called periodically, so that a lone ESC
 * that no marker follows is released after the timeout instead of being held forever.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CyvaZa.Tui.Input;

public sealed class BracketedPasteDecoder
{
    private const string StartMarker = "\u001b[200~";
    private const string EndMarker = "\u001b[201~";
    /// <summary>
    /// Compared against the paste buffer's character count, so the cap is 1,048,576 characters.
    /// </summary>
    private const int MaxPasteBytes = 1024 * 1024;

    private readonly TimeSpan _esc_timeout;

    /// <summary>
    /// Keys held while a marker may be in progress; emptied whenever a match completes or fails.
    /// </summary>
    private readonly List<ConsoleKeyInfo> _buffered_keys = new();
    private readonly StringBuilder _paste_buffer = new();

    private DecoderState _state = DecoderState.Normal;
    private int _match_index;
    private bool _truncated;
    /// <summary>
    /// Set from DateTime.UtcNow when an ESC opens a start match, so the time passed to Tick should
    /// also be UTC.
    /// </summary>
    private DateTime? _esc_seen_at;

    public BracketedPasteDecoder()
        : this(TimeSpan.FromMilliseconds(50))
    {
    }

    public BracketedPasteDecoder(TimeSpan esc_timeout)
    {
        _esc_timeout = esc_timeout;
    }

    public IReadOnlyList<Event> Process(ConsoleKeyInfo key)
    {
        var events = new List<Event>();
        ProcessInternal(key, events);
        return events;
    }

    /// <summary>
    /// Releases a lone ESC only: the state must be MatchingStart with just the ESC matched, and the
    /// timeout must have elapsed. Otherwise it returns no events.
    /// </summary>
    public IReadOnlyList<Event> Tick(DateTime now)
    {
        if (_state != DecoderState.MatchingStart)
            return Array.Empty<Event>();
        if (_match_index != 1)
            return Array.Empty<Event>();
        if (_esc_seen_at is not null && now - _esc_seen_at < _esc_timeout)
            return Array.Empty<Event>();

        var buffered = _buffered_keys.ToArray();
        ResetToNormal();
        return new Event[] { new Flush(buffered) };
    }

    private void ProcessInternal(ConsoleKeyInfo key, List<Event> events)
    {
        switch (_state)
        {
            case DecoderState.Normal:
                HandleNormal(key, events);
                break;

            case DecoderState.MatchingStart:
                HandleMatchingStart(key, events);
                break;

            case DecoderState.InPaste:
                HandleInPaste(key, events);
                break;

            case DecoderState.MatchingEnd:
                HandleMatchingEnd(key, events);
                break;
        }
    }

    private void HandleNormal(ConsoleKeyInfo key, List<Event> events)
    {
        if (key.KeyChar == StartMarker[0])
        {
            _state = DecoderState.MatchingStart;
            _match_index = 1;
            _buffered_keys.Add(key);
            _esc_seen_at = DateTime.UtcNow;
            return;
        }
        events.Add(new Pass(key));
    }

    private void HandleMatchingStart(ConsoleKeyInfo key, List<Event> events)
    {
        if (_match_index < StartMarker.Length && key.KeyChar == StartMarker[_match_index])
        {
            _match_index++;
            _buffered_keys.Add(key);
            // A complete start marker is consumed without producing any event; only the paste text
            // that follows is kept.
            if (_match_index == StartMarker.Length)
            {
                _state = DecoderState.InPaste;
                _match_index = 0;
                _buffered_keys.Clear();
                _paste_buffer.Clear();
                _truncated = false;
                _esc_seen_at = null;
            }
            return;
        }

        // The key that broke the match is flushed along with the held keys rather than being
        // examined again.
        _buffered_keys.Add(key);
        events.Add(new Flush(_buffered_keys.ToArray()));
        ResetToNormal();
    }

    private void HandleInPaste(ConsoleKeyInfo key, List<Event> events)
    {
        // An ESC inside a paste is held, because it may begin the end marker.
        if (key.KeyChar == EndMarker[0])
        {
            _state = DecoderState.MatchingEnd;
            _match_index = 1;
            _buffered_keys.Add(key);
            return;
        }
        AppendToPaste(key.KeyChar);
    }

    private void HandleMatchingEnd(ConsoleKeyInfo key, List<Event> events)
    {
        if (_match_index < EndMarker.Length && key.KeyChar == EndMarker[_match_index])
        {
            _match_index++;
            _buffered_keys.Add(key);
            if (_match_index == EndMarker.Length)
            {
                // ResetToNormal runs after the text is built, because it clears the paste buffer.
                events.Add(new Paste(BuildPasteString()));
                ResetToNormal();
            }
            return;
        }

        // A false end-marker start is treated as pasted text. The key that broke the match goes
        // through the paste handling again, so an ESC there may still open the real end marker.
        foreach (var buffered in _buffered_keys)
            AppendToPaste(buffered.KeyChar);
        _buffered_keys.Clear();
        _match_index = 0;
        _state = DecoderState.InPaste;
        HandleInPaste(key, events);
    }

    private void AppendToPaste(char ch)
    {
        // Once the cap is hit, every further character is dropped, so the text keeps only its
        // first part.
        if (_truncated) return;
        if (_paste_buffer.Length >= MaxPasteBytes)
        {
            _truncated = true;
            return;
        }
        _paste_buffer.Append(ch);
    }

    private string BuildPasteString()
    {
        // CRLF must be replaced before a lone CR; in the other order, each CRLF would turn into
        // two newlines.
        string text = _paste_buffer.ToString()
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");
        if (_truncated)
            return $"[paste truncated: exceeded {MaxPasteBytes / 1024} KiB]\n{text}";
        return text;
    }

    private void ResetToNormal()
    {
        _state = DecoderState.Normal;
        _match_index = 0;
        _buffered_keys.Clear();
        _paste_buffer.Clear();
        _truncated = false;
        _esc_seen_at = null;
    }

    /// <summary>
    /// Pass carries a key untouched, Paste carries normalized text, and Flush returns held keys in
    /// arrival order.
    /// </summary>
    public abstract record Event;
    public sealed record Pass(ConsoleKeyInfo Key) : Event;
    public sealed record Paste(string Text) : Event;
    public sealed record Flush(IReadOnlyList<ConsoleKeyInfo> Keys) : Event;

    private enum DecoderState
    {
        Normal,
        MatchingStart,
        InPaste,
        MatchingEnd,
    }
}
