namespace CyvaZa.Core.Providers;

/// <summary>
/// Structured metadata about a model's capabilities, cost, and context window.
///
/// Immutable record - use 'with' to create modified copies.
/// </summary>
public sealed record ModelInfo
{
    /// <summary>
    /// Unique model identifier. May include the provider prefix
    /// (e.g. "openai/gpt-4.1-mini") or be unprefixed when the context makes it unambiguous
    /// (e.g. "claude-sonnet-4-5-20250929").
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Maximum context window in tokens. Null if not known.
    /// </summary>
    public int? ContextWindowTokens { get; init; }

    /// <summary>
    /// Maximum output tokens per response. Default null = no explicit limit.
    /// </summary>
    public int? MaxOutputTokens { get; init; }

    /// <summary>
    /// Whether this model supports image inputs. Null if not known.
    /// </summary>
    public bool? SupportsVision { get; init; }

    /// <summary>
    /// Whether this model supports extended "thinking" output (e.g. Anthropic Claude
    /// with thinking enabled, OpenAI o1). Null if not known.
    /// </summary>
    public bool? SupportsThinking { get; init; }

    /// <summary>
    /// Whether this model supports tool/function calling. Null if not known.
    /// </summary>
    public bool? SupportsToolCalls { get; init; }

    /// <summary>
    /// Whether this model supports streaming responses. Null if not known.
    /// </summary>
    public bool? SupportsStreaming { get; init; }

    /// <summary>
    /// Input token cost per 1M tokens, in USD. Null if pricing not known.
    /// </summary>
    public decimal? InputTokenCostPer1M { get; init; }

    /// <summary>
    /// Output token cost per 1M tokens, in USD. Null if pricing not known.
    /// </summary>
    public decimal? OutputTokenCostPer1M { get; init; }

    /// <summary>
    /// Where this metadata came from.
    /// </summary>
    public ModelInfoSource Source { get; init; } = ModelInfoSource.Hardcoded;

    /// <summary>
    /// Whether this model accepts requests.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}
