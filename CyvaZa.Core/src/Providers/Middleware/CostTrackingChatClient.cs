/*
 * Wraps another chat client, passes each request through unchanged, and adds the token counts
 * reported in its responses to running totals along with an estimated dollar cost. The one-shot
 * and streaming paths both feed TrackUsage, which updates every counter under one lock, so the
 * getters always read a consistent state. FindIn locates this wrapper inside a chain of delegating
 * clients so callers can read its totals.
 */
using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Providers.Middleware;

/// <summary>
/// Middleware that tracks token usage and estimates costs per request.
/// </summary>
public sealed class CostTrackingChatClient : DelegatingChatClient
{
    /// <summary>
    /// The provider name picks the price pair in _pricing. It is matched case-insensitively, and a
    /// name not listed there is priced at the fallback (3, 15).
    /// </summary>
    public CostTrackingChatClient(IChatClient inner, string provider = "anthropic") : base(inner)
    {
        _provider = provider;
        _lock = new object();
    }

    private string _provider;

    /// <summary>
    /// Walks from the outermost client inward and returns the first CostTrackingChatClient it
    /// meets. It returns null on reaching a client that does not delegate, or when the inner-client
    /// lookup yields nothing.
    /// </summary>
    public static CostTrackingChatClient? FindIn(IChatClient? client)
    {
        while (client != null)
        {
            if (client is CostTrackingChatClient match)
            {
                return match;
            }
            if (client is not DelegatingChatClient parent)
            {
                break;
            }
            // The inner client is read by reflection from the non-public InnerClient property. If
            // that property is not found, the result is null and the loop ends.
            client = typeof(DelegatingChatClient)
                .GetProperty("InnerClient", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(parent) as IChatClient;
        }
        return null;
    }

    private double _total_cost_usd;
    private long _total_input_tokens;
    private long _total_output_tokens;
    private long _last_input_tokens;
    private long _last_output_tokens;

    private readonly object _lock;

    /// <summary>
    /// Prices are US dollars per million tokens, given as (input, output).
    /// </summary>
    private static readonly Dictionary<string, (double InputCostPerMillion, double OutputCostPerMillion)> _pricing =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["anthropic"] = (3, 15),
            ["openai"] = (5, 15),
            ["azure-openai"] = (5, 15),
            ["ollama"] = (0, 0),
            ["lm-studio"] = (0, 0),
            ["local"] = (0, 0),
            ["opencode-go"] = (0, 0),
            ["lr-ai-gateway"] = (0, 0),
        };

    public double TotalCostUsd
    {
        get
        {
            lock (_lock)
            {
                return _total_cost_usd;
            }
        }
    }
    public long TotalInputTokens
    {
        get
        {
            lock (_lock)
            {
                return _total_input_tokens;
            }
        }
    }
    public long TotalOutputTokens
    {
        get
        {
            lock (_lock)
            {
                return _total_output_tokens;
            }
        }
    }
    public long LastInputTokens
    {
        get
        {
            lock (_lock)
            {
                return _last_input_tokens;
            }
        }
    }
    public long LastOutputTokens
    {
        get
        {
            lock (_lock)
            {
                return _last_output_tokens;
            }
        }
    }

    public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Usage is counted only after the call succeeds; a failed or cancelled request adds
        // nothing. The conversation streams; one-shot calls on its client (the recap, a compaction
        // summary) add to the totals but leave Last* on the conversation's request.
        var response = await base.GetResponseAsync(messages, options, cancellationToken);
        if (response.Usage is { } usage)
        {
            // Passing is_last false adds to the totals but leaves LastInputTokens and
            // LastOutputTokens holding the previous request's values.
            TrackUsage(usage.InputTokenCount ?? 0, usage.OutputTokenCount ?? 0, is_last: false);
        }
        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken))
        {
            // Only the first UsageContent in an update is read. Each update that carries one adds
            // to the totals and replaces the Last* values.
            if (update.Contents.OfType<UsageContent>().FirstOrDefault()?.Details is { } usage)
            {
                TrackUsage(usage.InputTokenCount ?? 0, usage.OutputTokenCount ?? 0);
            }
            yield return update;
        }
    }

    private void TrackUsage(long input_tokens, long output_tokens, bool is_last = true)
    {
        // Skipping usage whose counts are both zero stops an empty usage report from overwriting
        // the Last* values with zeros.
        if (input_tokens == 0 && output_tokens == 0)
        {
            return;
        }

        lock (_lock)
        {
            _total_input_tokens += input_tokens;
            _total_output_tokens += output_tokens;
            if (is_last)
            {
                _last_input_tokens = input_tokens;
                _last_output_tokens = output_tokens;
            }
            _total_cost_usd += EstimateCost(input_tokens, output_tokens);
        }
    }

    private double EstimateCost(long input_tokens, long output_tokens)
    {
        // Example: for "anthropic" at (3, 15), 200,000 input tokens and 10,000 output tokens cost
        // 0.2 × 3 + 0.01 × 15 = 0.75 USD.
        var (inputCost, outputCost) = _pricing.GetValueOrDefault(_provider, (3.0, 15.0));
        return (input_tokens / 1_000_000.0) * inputCost + (output_tokens / 1_000_000.0) * outputCost;
    }
}
