namespace CyvaZa.Core.Providers;

/// <summary>
/// Resolves metadata across multiple sources with priority.
/// </summary>
public static class ModelInfoResolver
{
    /// <summary>
    /// Combined lookup: walks the provided sources in priority order
    /// (first source returning a non-null field wins for that field).
    /// Context window, vision and thinking fall back to <see cref="ModelCapabilities"/>.
    /// </summary>
    public static ModelInfo Resolve(string model_id, params ReadOnlySpan<ModelInfo?> sources)
    {
        int? ctx_window = null;
        int? max_output = null;
        bool? vision = null;
        bool? thinking = null;
        bool? tool_calls = null;
        bool? streaming = null;
        decimal? input_cost = null;
        decimal? output_cost = null;
        // Starts as Hardcoded and takes the first non-Hardcoded source seen, so a later UserConfig
        // source never overrides an earlier ProviderApi one.
        var source_used = ModelInfoSource.Hardcoded;
        var enabled = true;

        foreach (var src in sources)
        {
            if (src is null)
            {
                continue;
            }

            // ??= keeps the first non-null value, so earlier sources take precedence field by
            // field; an empty span leaves every field null.
            ctx_window ??= src.ContextWindowTokens;
            max_output ??= src.MaxOutputTokens;
            vision ??= src.SupportsVision;
            thinking ??= src.SupportsThinking;
            tool_calls ??= src.SupportsToolCalls;
            streaming ??= src.SupportsStreaming;
            input_cost ??= src.InputTokenCostPer1M;
            output_cost ??= src.OutputTokenCostPer1M;

            if (source_used == ModelInfoSource.Hardcoded && src.Source != ModelInfoSource.Hardcoded)
            {
                source_used = src.Source;
            }

            // A single disabled source disables the result regardless of its position in the list.
            if (!src.IsEnabled)
            {
                enabled = false;
            }
        }

        // Fill in remaining values from defaults
        // An unknown model keeps a null window (GetContextWindow's fallback is 0 here), so callers
        // such as AgentLoop keep the configured ContextWindowTokens instead of a generic default.
        ctx_window ??= ModelCapabilities.GetContextWindow(model_id, fallback: 0) is > 0 and var known_window ? known_window : null;
        // Capability fallbacks use only the model id with no provider type, so an unprefixed id
        // gets false for vision and thinking.
        vision ??= ModelCapabilities.ModelSupportsVision(model_id);
        thinking ??= ModelCapabilities.ModelSupportsThinking(model_id);

        return new ModelInfo
        {
            Id = model_id,
            ContextWindowTokens = ctx_window,
            MaxOutputTokens = max_output,
            SupportsVision = vision,
            SupportsThinking = thinking,
            SupportsToolCalls = tool_calls,
            SupportsStreaming = streaming,
            InputTokenCostPer1M = input_cost,
            OutputTokenCostPer1M = output_cost,
            Source = source_used,
            IsEnabled = enabled,
        };
    }

    /// <summary>
    /// Merge two ModelInfo instances: primary takes priority, fallback fills gaps.
    /// Returns a new instance (records are immutable).
    /// </summary>
    public static ModelInfo Merge(ModelInfo primary, ModelInfo fallback) => new()
    {
        Id = primary.Id,
        ContextWindowTokens = primary.ContextWindowTokens ?? fallback.ContextWindowTokens,
        MaxOutputTokens = primary.MaxOutputTokens ?? fallback.MaxOutputTokens,
        SupportsVision = primary.SupportsVision ?? fallback.SupportsVision,
        SupportsThinking = primary.SupportsThinking ?? fallback.SupportsThinking,
        SupportsToolCalls = primary.SupportsToolCalls ?? fallback.SupportsToolCalls,
        SupportsStreaming = primary.SupportsStreaming ?? fallback.SupportsStreaming,
        InputTokenCostPer1M = primary.InputTokenCostPer1M ?? fallback.InputTokenCostPer1M,
        OutputTokenCostPer1M = primary.OutputTokenCostPer1M ?? fallback.OutputTokenCostPer1M,
        Source = primary.Source != ModelInfoSource.Hardcoded ? primary.Source : fallback.Source,
        IsEnabled = primary.IsEnabled && fallback.IsEnabled,  // disable if either says disabled
    };
}
