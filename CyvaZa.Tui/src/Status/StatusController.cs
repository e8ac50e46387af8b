using CyvaZa.Core.Agent;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Providers.Middleware;
using Microsoft.Extensions.AI;

namespace CyvaZa.Tui.Status;

/// <summary>
/// Manages async status bar updates — separate from AgentLoop processing.
/// Tracks cost and token counts from the pipeline middleware without blocking.
/// </summary>
public sealed class StatusController
{
    private readonly AgentLoop _agent_loop;
    /// <summary>
    /// Volatile because the holder's Changed handler may replace it on another thread while Refresh
    /// reads it.
    /// </summary>
    private volatile CostTrackingChatClient? _cost_tracker;
    /// <summary>
    /// Totals of the trackers swapped away from, so /cost and the bar count the whole session.
    /// </summary>
    private double _earlier_cost_usd;
    private long _earlier_input_tokens;
    private long _earlier_output_tokens;
    private IChatClientHolder? _watched_holder;
    private Action<IChatClient, string>? _holder_handler;
    /// <summary>
    /// Initial placeholder cost "–" and token text "0/200K" until the first Refresh.
    /// </summary>
    private volatile StatusSnapshot _current = new("–", "0/200K");

    public StatusController(AgentLoop agent_loop, CostTrackingChatClient? cost_tracker)
    {
        _agent_loop = agent_loop;
        _cost_tracker = cost_tracker;
    }

    /// <summary>
    /// Subscribes to <see cref="IChatClientHolder.Changed"/> so the cost tracker follows the
    /// agent loop across client swaps. Without this, swapping models would freeze status-bar
    /// cost/token tracking because the subscription is tied to the original tracker pointer
    /// captured at construction.
    /// </summary>
    public void WatchHolder(IChatClientHolder holder)
    {
        // Detach first so calling this twice never leaves two handlers attached to different
        // holders.
        UnwatchHolder();
        _holder_handler = (client, _) =>
        {
            // May yield null if the new client has no cost tracker; status then falls back to
            // estimation. The old tracker's totals are carried over, as a switch does not start
            // the session's cost again.
            var next = CostTrackingChatClient.FindIn(client);
            if (_cost_tracker is { } old && old != next)
            {
                _earlier_cost_usd += old.TotalCostUsd;
                _earlier_input_tokens += old.TotalInputTokens;
                _earlier_output_tokens += old.TotalOutputTokens;
            }
            _cost_tracker = next;
            Refresh();
        };
        _watched_holder = holder;
        holder.Changed += _holder_handler;
    }

    /// <summary>Detaches from a previously-watched holder, if any. Safe to call when not watching.</summary>
    public void UnwatchHolder()
    {
        if (_watched_holder is not null && _holder_handler is not null)
        {
            _watched_holder.Changed -= _holder_handler;
        }

        _watched_holder = null;
        _holder_handler = null;
    }

    /// <summary>
    /// Gets the current status bar snapshot.
    /// </summary>
    public StatusSnapshot Current => _current;

    /// <summary>
    /// Whether cost tracking is available (CostTrackingChatClient installed).
    /// </summary>
    public bool HasCostTracker => _cost_tracker is not null;

    /// <summary>
    /// Total input tokens across all API calls.
    /// </summary>
    public long TotalInputTokens => _earlier_input_tokens + (_cost_tracker?.TotalInputTokens ?? 0);

    /// <summary>
    /// Total output tokens across all API calls.
    /// </summary>
    public long TotalOutputTokens => _earlier_output_tokens + (_cost_tracker?.TotalOutputTokens ?? 0);

    /// <summary>
    /// Last turn's context tokens (input + output from most recent API call).
    /// </summary>
    public long LastContextTokens
    {
        get
        {
            if (_cost_tracker is { } tracker)
                return tracker.LastInputTokens + tracker.LastOutputTokens;
            return 0;
        }
    }

    /// <summary>
    /// Refreshes the status bar snapshot from current tracking data.
    /// </summary>
    public void Refresh()
    {
        // Captured once so the no-tracker branch keeps the previous cost text instead of blanking
        // it.
        var current = _current;

        // The tracker is read once, as the holder may swap it for null on another thread.
        if (_cost_tracker is { } tracker)
        {
            var cost_text = $"${_earlier_cost_usd + tracker.TotalCostUsd:F2}";
            // Context size is the last call's input plus output, e.g. 60,000 + 6,000 gives 66,000
            // shown as "66.0K".
            var context_tokens = tracker.LastInputTokens + tracker.LastOutputTokens;

            // If no API calls yet, fall back to character estimation
            if (context_tokens == 0)
                context_tokens = EstimateTokens();

            var token_text = FormatTokenCount(context_tokens);

            _current = new StatusSnapshot(cost_text, token_text);
        }
        else
        {
            // No cost tracking — use estimation only
            var context_tokens = EstimateTokens();
            var token_text = FormatTokenCount(context_tokens);
            _current = new StatusSnapshot(current.CostText, token_text);
        }
    }

    /// <summary>
    /// Estimates token count from message content as a fallback when CostTrackingChatClient
    /// is not available. Uses a character-based estimate.
    /// </summary>
    public int EstimateTokens()
    {
        var messages = _agent_loop.GetMessagesSnapshot();
        var char_count = 0;
        foreach (var message in messages)
        {
            foreach (var content in message.Contents)
            {
                if (content is TextContent tc && tc.Text is not null)
                    char_count += tc.Text.Length;
            }
        }

        // Roughly 3.5 characters per token, e.g. 7,000 characters gives 2,000; only text contents
        // are counted.
        return (int)(char_count / 3.5);
    }

    /// <summary>
    /// Formats a token count in K/M notation (e.g., 66000 → "66.0K", 1500 → "1.5K").
    /// </summary>
    public static string FormatTokenCount(long tokens)
    {
        // One decimal place, e.g. 1,250,000 gives "1.3M"; below 1,000 the raw number is shown with
        // no suffix.
        if (tokens >= 1_000_000)
            return $"{tokens / 1_000_000.0:F1}M";

        if (tokens >= 1_000)
            return $"{tokens / 1_000.0:F1}K";

        return tokens.ToString();
    }
}

/// <summary>
/// Immutable snapshot for rendering the persistent status bar.
/// </summary>
public sealed record StatusSnapshot(string CostText, string TokenText);
