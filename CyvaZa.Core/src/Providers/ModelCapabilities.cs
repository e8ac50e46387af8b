namespace CyvaZa.Core.Providers;

/// <summary>
/// Static capability lookup for known models. Returns sensible defaults
/// for unknown models rather than throwing.
/// </summary>
public static class ModelCapabilities
{
    /// <summary>
    /// True if the provider is known to support image inputs. Uses provider
    /// type when known; falls back to model-id heuristics when provider is empty.
    /// Conservative: Anthropic-shaped paths default to true.
    /// </summary>
    public static bool ModelSupportsVision(string model_id, string? provider_type = null)
    {
        if (string.IsNullOrEmpty(model_id))
        {
            return false;
        }

        var lower = model_id.ToLowerInvariant();
        // Only the first slash is stripped: "lr-ai-gateway/openai/gpt-4o" leaves "openai/gpt-4o",
        // which still matches by substring.
        var strippedModelId = lower.Contains('/') ? lower[(lower.IndexOf('/') + 1)..] : lower;
        // An explicit provider_type wins over the id prefix; with neither, prefixType is "" and
        // the method returns false.
        var prefixType = (provider_type ?? ExtractPrefixType(lower)).ToLowerInvariant();

        if (prefixType == "anthropic")
        {
            return true;
        }

        if (prefixType is "openai" or "azure-openai")
        {
            // OpenAI's vision-capable families; gpt-4o covers gpt-4o, gpt-4o-mini, etc.
            return IsOpenAiVisionModel(strippedModelId);
        }

        // Gateway-type providers are judged by the model name alone, since the backing service is
        // not known here.
        if (prefixType is "lr-ai-gateway" or "opencode-go")
        {
            // Proxy to Anthropic or OpenAI; allow vision for known models.
            return IsAnthropicModel(strippedModelId) || IsOpenAiVisionModel(strippedModelId);
        }

        return false;
    }

    /// <summary>
    /// True if the provider is known to support extended/enhanced "thinking" output.
    /// </summary>
    public static bool ModelSupportsThinking(string model_id, string? provider_type = null)
    {
        if (string.IsNullOrEmpty(model_id))
        {
            return false;
        }

        var lower = model_id.ToLowerInvariant();
        var strippedModelId = lower.Contains('/') ? lower[(lower.IndexOf('/') + 1)..] : lower;
        var prefixType = (provider_type ?? ExtractPrefixType(lower)).ToLowerInvariant();

        // Anthropic models are treated as supporting extended thinking.
        if (prefixType == "anthropic")
        {
            return true;
        }

        // Through a gateway, only Claude names count as thinking-capable; OpenAI reasoning models
        // return false.
        if (prefixType is "lr-ai-gateway" or "opencode-go")
        {
            return IsAnthropicModel(strippedModelId);
        }

        return false;
    }

    /// <summary>
    /// Maximum context window in tokens for a known model. Returns the
    /// fallback when model is unknown.
    /// </summary>
    public static int GetContextWindow(string model_id, int fallback = 128_000, string? provider_type = null)
    {
        if (string.IsNullOrEmpty(model_id))
        {
            return fallback;
        }

        var lower = model_id.ToLowerInvariant();
        var strippedModelId = lower.Contains('/') ? lower[(lower.IndexOf('/') + 1)..] : lower;
        var prefixType = (provider_type ?? ExtractPrefixType(lower)).ToLowerInvariant();

        // Anthropic explicit prefix.
        bool isAnthropic =
            prefixType == "anthropic"
            || (prefixType is "lr-ai-gateway" or "opencode-go" && IsAnthropicModel(strippedModelId));

        // Checked before the OpenAI branch so a Claude model behind opencode-go gets 200_000
        // instead of the OpenAI rules.
        if (isAnthropic)
        {
            return 200_000;
        }

        // OpenAI / Azure OpenAI / OpenCode Go / lr-ai-gateway GPT-family.
        bool isOpenAi =
            prefixType is "openai" or "azure-openai" or "opencode-go"
            || (prefixType == "lr-ai-gateway" && strippedModelId.StartsWith("gpt"));

        if (isOpenAi)
        {
            // Order matters: "gpt-4.1" must be tested before broader patterns so "gpt-4.1-mini"
            // yields 1_000_000.
            if (strippedModelId.Contains("gpt-4.1"))
            {
                return 1_000_000;
            }

            if (strippedModelId.Contains("gpt-5"))
            {
                return 400_000;
            }

            if (strippedModelId.Contains("gpt-4o"))
            {
                return 128_000;
            }

            if (strippedModelId.Contains("gpt-4-turbo"))
            {
                return 128_000;
            }

            // Reasoning families are matched by prefix, so "o3-mini" gives 128_000, while a
            // non-OpenAI id starting with "o" only reaches this check under an OpenAI-type
            // provider.
            if (strippedModelId.StartsWith("o1") || strippedModelId.StartsWith("o3") || strippedModelId.StartsWith("o4"))
            {
                return 128_000;
            }

            if (strippedModelId.StartsWith("gpt-3.5"))
            {
                return 16_000;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Extract the provider type prefix from a "provider/model" model id
    /// (e.g. "openai/gpt-4.1-mini" → "openai"). Returns empty string if no prefix.
    /// </summary>
    private static string ExtractPrefixType(string lower_model_id)
    {
        var slash_index = lower_model_id.IndexOf('/');
        // A leading slash (index 0) counts as no prefix, matching ModelResolver.Parse.
        if (slash_index <= 0)
        {
            return "";
        }
        return lower_model_id[..slash_index];
    }

    private static bool IsAnthropicModel(string name) =>
        name.Contains("claude");

    private static bool IsOpenAiVisionModel(string lower) =>
        lower.Contains("gpt-4o") || lower.Contains("vision") || lower.Contains("gpt-4.1") || lower.Contains("gpt-5");
}
