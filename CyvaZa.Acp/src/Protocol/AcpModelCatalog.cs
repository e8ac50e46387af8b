using System;
using System.Collections.Generic;
using System.Linq;
using CyvaZa.Core.Config;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Builds the <c>model</c> config-option payload. The picker is a curated list rather
/// than a wildcard. Filtering to entries with a resolvable API key keeps the option
/// actionable.
/// </summary>
public static class AcpModelCatalog
{
    public const string ModelOptionId = "model";

    /// <summary>
    /// Catalog of models offered in the picker. Values follow the "provider/model-id" format.
    /// </summary>
    private static readonly (string Provider, string ModelId, string Name, string Description)[] CuratedModels =
    {
        ("anthropic", "anthropic/claude-opus-4-7",   "Claude Opus 4.7",   "Anthropic's flagship reasoning model."),
        ("anthropic", "anthropic/claude-sonnet-4-6", "Claude Sonnet 4.6", "Balanced quality / speed for everyday work."),
        ("anthropic", "anthropic/claude-haiku-4-5",  "Claude Haiku 4.5",  "Fastest tier — explore + read-only tasks."),
        ("openai",    "openai/gpt-5",                "GPT-5",             "OpenAI's flagship multimodal model."),
        ("openai",    "openai/gpt-4.1",              "GPT-4.1",           "Cheaper general-purpose tier."),
        ("openai",    "openai/gpt-4o-mini",          "GPT-4o mini",       "Fast and cheap."),
        ("ollama",    "ollama/llama3.1",             "Ollama: Llama 3.1", "Local model via Ollama."),
        ("ollama",    "ollama/qwen2.5-coder",        "Ollama: Qwen 2.5 Coder", "Local code-focused model.")
    };

    /// <summary>
    /// Build the model config option. The current model id is always included even if it
    /// isn't in the curated list, so a session loaded with a custom config value still
    /// renders a valid "current" selection.
    /// </summary>
    public static SessionConfigOption BuildModelConfigOption(
        string current_model_id,
        CyvaZaConfig config,
        IReadOnlyList<string>? gateway_models = null)
    {
        // Order matters: a custom current id goes first, then curated models, then gateway models,
        // and the gateway dedupe checks against everything added before it.
        var options = new List<SessionConfigOptionValue>();
        var current_already_listed = CuratedModels.Any(m =>
            string.Equals(m.ModelId, current_model_id, StringComparison.OrdinalIgnoreCase));

        // Without this entry a config-supplied id would leave CurrentValue pointing at no option
        // in the list.
        if (!current_already_listed)
        {
            options.Add(new SessionConfigOptionValue(
                current_model_id,
                current_model_id,
                "Custom model id from your config."));
        }

        foreach (var (provider, model_id, name, description) in CuratedModels)
        {
            // A curated model is shown only when its provider has a non-empty key variable, or when
            // it is the current model; ollama is always shown, and unknown prefixes are never shown.
            if (!IsProviderReachable(provider)
                && !string.Equals(model_id, current_model_id, StringComparison.OrdinalIgnoreCase)) continue;
            options.Add(new SessionConfigOptionValue(model_id, name, description));
        }

        // Gateway-discovered models that don't already appear in the list.
        if (gateway_models is not null)
        {
            foreach (var gw_model in gateway_models)
            {
                // Case-insensitive, so "OpenAI/GPT-5" from the gateway is dropped when
                // "openai/gpt-5" is already listed; duplicates within gateway_models are also
                // dropped.
                var already_listed = options.Any(o =>
                    string.Equals(o.Value, gw_model, StringComparison.OrdinalIgnoreCase));
                if (already_listed) continue;

                // Derive a display name from the model ID (e.g. "openai/gpt-5" → "gpt-5").
                var display = gw_model.Contains('/')
                    ? gw_model[(gw_model.IndexOf('/') + 1)..]
                    : gw_model;
                options.Add(new SessionConfigOptionValue(gw_model, $"Gateway: {display}",
                    $"{display} via sollevo."));
            }
        }

        return new SessionConfigOption(
            Type: "select",
            Id: ModelOptionId,
            Name: "Model",
            CurrentValue: current_model_id,
            Options: options.ToArray(),
            Category: ModelOptionId,
            Description: "Model the agent uses for the next prompt turn.");
    }

    /// <summary>
    /// Reads the process environment on every call, so keys set after startup take effect the next
    /// time the option is built.
    /// </summary>
    private static bool IsProviderReachable(string provider_prefix)
    {
        return provider_prefix switch
        {
            "anthropic" => HasEnv("ANTHROPIC_API_KEY") || HasEnv("ANTHROPIC_FOUNDRY_API_KEY"),
            "openai" => HasEnv("OPENAI_API_KEY") || HasEnv("AZURE_OPENAI_KEY") || HasEnv("AZURE_OPENAI_API_KEY"),
            "sollevo" => HasEnv("LR_AI_GATEWAY_API_KEY"),
            "ollama" => true,
            _ => false
        };
    }

    private static bool HasEnv(string name) => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name));

    /// <summary>True when the model id equals the current model id, is one the configured
    /// providers list, or is one of the curated models.</summary>
    public static bool IsKnownModel(string model_id, string current_model_id, IReadOnlyList<string>? provider_models = null)
    {
        // Unlike the picker, this ignores provider keys: a curated model counts as known even if
        // its provider has no key set.
        if (string.Equals(model_id, current_model_id, StringComparison.OrdinalIgnoreCase)) return true;
        if (provider_models is not null && provider_models.Contains(model_id, StringComparer.OrdinalIgnoreCase)) return true;
        return CuratedModels.Any(m => string.Equals(m.ModelId, model_id, StringComparison.OrdinalIgnoreCase));
    }
}
