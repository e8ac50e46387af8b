/*
 * Builds one configuration by folding up to three JSON files over built-in defaults: a user-level
 * config.json, then the project's config.json, then its config.local.json. Each merge takes the
 * previous result as its base. Each file is parsed whole into a JsonDocument before anything is
 * copied, and a file that cannot be parsed or read leaves the previous result untouched. Scalar
 * settings are replaced only when the file supplies a usable value, providers are replaced per
 * name, models are overlaid per Id, and permission rules and hooks accumulate across files.
 * Property names are matched exactly first and then case-insensitively, so hand-written keys such
 * as defaultModel also apply.
 */
using System.Text.Json;
using System.IO;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Config;

/// <summary>
/// Loads and merges CyvaZaConfig from global user config and per-project config.
///
/// Merge priority (lowest to highest):
///   1. User-level: %USERPROFILE%\.cyvaza\config.json
///   2. Project-level: .cyvaza\config.json  (committed to repo)
///   3. Local-level: .cyvaza\config.local.json (gitignored, per-developer overrides)
///
/// Permission rules and hooks from higher levels APPEND to lists from lower levels; providers
/// and models are keyed by name/Id; scalar values override.
/// </summary>
public static class ConfigLoader
{
    /// <summary>
    /// Load config by merging the three priority levels.
    /// </summary>
    public static CyvaZaConfig Load(string working_directory, ILogger? logger = null)
    {
        // Starts from the defaults of a new CyvaZaConfig, which is what Load returns when none of
        // the three files exists.
        var config = new CyvaZaConfig();

        var user_path = Path.Combine(ConfigPaths.UserConfigDir, "config.json");
        // Order matters here. Each call returns a config built over the previous one, so the local
        // file's scalars win over the project's, which win over the user's.
        config = MergeFromFile(config, user_path, logger);

        var project_path = Path.Combine(working_directory, ".cyvaza", "config.json");
        config = MergeFromFile(config, project_path, logger);

        var local_path = Path.Combine(working_directory, ".cyvaza", "config.local.json");
        config = MergeFromFile(config, local_path, logger);

        return config;
    }

    private static CyvaZaConfig MergeFromFile(CyvaZaConfig current, string path, ILogger? logger)
    {
        // A missing file is not an error: the incoming config is returned as is, and the next
        // level is tried.
        if (!File.Exists(path))
            return current;

        try
        {
            // Comments and trailing commas are accepted so hand-edited files still load. Any other
            // syntax error raises JsonException, which is caught below.
            using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });

            var root = doc.RootElement;

            // Scalar overrides (missing in file → keep current value)
            string? default_provider = TryGetString(root, nameof(CyvaZaConfig.DefaultProvider)) ?? current.DefaultProvider;
            // A key that is present but not a string, such as a number, reads as null and keeps
            // the current value, just like an absent key.
            string? default_model = TryGetString(root, nameof(CyvaZaConfig.DefaultModel)) ?? current.DefaultModel;
            // An unrecognised mode string gives null from the parser, so the lower level's mode is
            // kept.
            PermissionMode default_permission_mode = ParsePermissionMode(TryGetString(root, nameof(CyvaZaConfig.DefaultPermissionMode)))
                ?? current.DefaultPermissionMode;
            ToolInvocationMode tool_invocation_mode = ParseToolInvocationMode(TryGetString(root, nameof(CyvaZaConfig.ToolInvocationMode)))
                ?? current.ToolInvocationMode;
            // Once the key is present, only the JSON literal true enables parallel execution.
            // False, null or the string "true" all turn it off rather than keeping the lower
            // level's value.
            bool parallel_tool_execution = TryGetProperty(root, nameof(CyvaZaConfig.ParallelToolExecution), out var ept)
                ? ept.ValueKind == JsonValueKind.True
                : current.ParallelToolExecution;
            // The value must fit an Int32. A value such as 1.5 or "8000" fails TryGetInt32, and
            // the lower level's value is kept.
            int context_window_tokens = TryGetProperty(root, nameof(CyvaZaConfig.ContextWindowTokens), out var ctx_tok_prop)
                && ctx_tok_prop.TryGetInt32(out var ctx_tok)
                    ? ctx_tok
                    : current.ContextWindowTokens;

            // Providers: merge — higher-level entries replace lower-level entries for same name
            Dictionary<string, ProviderConfig> providers = new(current.Providers);
            // A provider named here replaces the lower level's entry for that name as a whole.
            // Providers not named in this file are carried over unchanged.
            if (TryGetProperty(root, nameof(CyvaZaConfig.Providers), out var providers_el))
            {
                foreach (var kvp in providers_el.EnumerateObject())
                {
                    // Fields omitted for this provider become null rather than being inherited
                    // from the entry they replace.
                    providers[kvp.Name] = new ProviderConfig
                    {
                        Name = kvp.Name,
                        Type = TryGetString(kvp.Value, nameof(ProviderConfig.Type)),
                        ApiKey = TryGetString(kvp.Value, nameof(ProviderConfig.ApiKey)),
                        ApiKeyEnvVar = TryGetString(kvp.Value, nameof(ProviderConfig.ApiKeyEnvVar)),
                        Endpoint = TryGetString(kvp.Value, nameof(ProviderConfig.Endpoint)),
                        FoundryResource = TryGetString(kvp.Value, nameof(ProviderConfig.FoundryResource)),
                        FoundryApiKey = TryGetString(kvp.Value, nameof(ProviderConfig.FoundryApiKey)),
                        FoundryApiKeyEnvVar = TryGetString(kvp.Value, nameof(ProviderConfig.FoundryApiKeyEnvVar)),
                    };
                }
            }

            // Model catalog (JSON `Models` array). Key by Id (case-insensitive). An entry whose Id
            // already exists is merged over the existing one with ModelInfoResolver.Merge;
            // new Ids are added as they are.
            var models_by_id = new Dictionary<string, ModelInfo>(StringComparer.OrdinalIgnoreCase);
            // Seeding the dictionary with the current models carries lower-level entries forward,
            // so a file that lists no models keeps them all.
            foreach (var m in current.Models)
            {
                models_by_id[m.Id] = m;
            }

            // A Models value that is not an array is ignored, as are array items that are not
            // objects or that lack a non-empty string Id.
            if (TryGetProperty(root, nameof(CyvaZaConfig.Models), out var models_array_before_overlay)
                && models_array_before_overlay.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in models_array_before_overlay.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    var id = TryGetString(item, nameof(ModelInfo.Id));
                    if (string.IsNullOrEmpty(id))
                        continue;

                    // Each overlay field that is absent or of the wrong type stays null. The
                    // exceptions are Source, which falls back to UserConfig, and IsEnabled, which
                    // is true unless the value is the literal false.
                    var overlay = new ModelInfo
                    {
                        Id = id,
                        ContextWindowTokens = TryGetProperty(item, nameof(ModelInfo.ContextWindowTokens), out var ctx) && ctx.TryGetInt32(out var cv) ? cv : null,
                        MaxOutputTokens = TryGetProperty(item, nameof(ModelInfo.MaxOutputTokens), out var mx) && mx.TryGetInt32(out var mv) ? mv : null,
                        SupportsVision = TryGetNullableBool(item, nameof(ModelInfo.SupportsVision)),
                        SupportsThinking = TryGetNullableBool(item, nameof(ModelInfo.SupportsThinking)),
                        SupportsToolCalls = TryGetNullableBool(item, nameof(ModelInfo.SupportsToolCalls)),
                        SupportsStreaming = TryGetNullableBool(item, nameof(ModelInfo.SupportsStreaming)),
                        InputTokenCostPer1M = TryGetProperty(item, nameof(ModelInfo.InputTokenCostPer1M), out var inc)
                            && inc.TryGetDecimal(out var inv)
                                ? inv
                                : null,
                        OutputTokenCostPer1M = TryGetProperty(item, nameof(ModelInfo.OutputTokenCostPer1M), out var outc)
                            && outc.TryGetDecimal(out var ouv)
                                ? ouv
                                : null,
                        Source = ParseModelInfoSource(TryGetString(item, nameof(ModelInfo.Source))) ?? ModelInfoSource.UserConfig,
                        IsEnabled = TryGetProperty(item, nameof(ModelInfo.IsEnabled), out var en)
                            ? en.ValueKind != JsonValueKind.False
                            : true,
                    };

                    if (models_by_id.TryGetValue(id, out var existing))
                    {
                        // The new overlay is passed first and the existing entry second, and
                        // ModelInfoResolver.Merge decides how their fields combine. Ids match
                        // case-insensitively, so gpt-x here merges over GPT-X from a lower level.
                        models_by_id[id] = ModelInfoResolver.Merge(overlay, existing);
                    }
                    else
                    {
                        models_by_id[id] = overlay;
                    }
                }
            }

            // This list becomes the merged Models in full, holding both carried-forward and newly
            // read entries.
            List<ModelInfo> loaded_models = models_by_id.Values.ToList();

            // Permission rules: appended to current list
            List<PermissionRule> permission_rules = new(current.PermissionRules);
            // The JSON key is the literal "Permissions", found case-insensitively, with lists
            // named Allow, Deny and Ask under it.
            if (TryGetProperty(root, "Permissions", out var perms_el))
            {
                // Rules are added in Allow, Deny, Ask order after all rules from lower levels. For
                // example, a user file with one Allow rule and a project file with one Deny rule
                // end as [user Allow, project Deny]. AddRange is what drives the lazy iterator.
                permission_rules.AddRange(ParsePermissionRules(perms_el, PermissionVerdict.Allow, "Allow"));
                permission_rules.AddRange(ParsePermissionRules(perms_el, PermissionVerdict.Deny, "Deny"));
                permission_rules.AddRange(ParsePermissionRules(perms_el, PermissionVerdict.AskUser, "Ask"));
            }

            // Hooks: appended to current list
            List<HookDefinition> hooks = new(current.Hooks);
            // A Hooks value that is not an array adds nothing.
            if (TryGetProperty(root, nameof(CyvaZaConfig.Hooks), out var hooks_el) && hooks_el.ValueKind == JsonValueKind.Array)
            {
                foreach (var hook_el in hooks_el.EnumerateArray())
                {
                    var hook_type_str = TryGetString(hook_el, nameof(HookDefinition.Type));
                    var hook_cmd = TryGetString(hook_el, nameof(HookDefinition.Command));
                    // An entry is skipped unless it has string Type and Command values and Type
                    // names a HookType, ignoring case.
                    if (hook_type_str != null && hook_cmd != null && Enum.TryParse<HookType>(hook_type_str, ignoreCase: true, out var hook_type))
                    {
                        // The tool filter and timeout come from the keys Tool and Timeout. A
                        // missing or non-integer Timeout becomes 30000.
                        hooks.Add(new HookDefinition(
                            hook_type,
                            TryGetString(hook_el, "Tool"),
                            hook_cmd,
                            TryGetProperty(hook_el, "Timeout", out var ht) && ht.TryGetInt32(out var tv) ? tv : 30000
                        ));
                    }
                }
            }

            // Voice: simple merge — scalars from higher priority override lower priority
            VoiceConfig? voice_config = current.Voice;
            // Voice is rebuilt only when the file has a Voice object. Otherwise the lower level's
            // value, possibly null, is passed on.
            if (TryGetProperty(root, nameof(CyvaZaConfig.Voice), out var voice_el) && voice_el.ValueKind == JsonValueKind.Object)
            {
                VoiceConfig? base_voice = voice_config;
                // Each setting falls back first to the lower level's voice and then, when no lower
                // level had one, to a fixed default. SttEnabled stays on unless the file says
                // false.
                bool stt_enabled = TryGetProperty(voice_el, nameof(VoiceConfig.SttEnabled), out var ste)
                    ? ste.ValueKind != JsonValueKind.False
                    : base_voice?.SttEnabled ?? true;

                string? stt_model = TryGetString(voice_el, nameof(VoiceConfig.SttModel)) ?? base_voice?.SttModel ?? "ggml-large-v3-turbo-q5_0.bin";
                string? stt_mic_device = TryGetString(voice_el, nameof(VoiceConfig.SttMicDevice)) ?? base_voice?.SttMicDevice;
                int stt_timeout_ms = TryGetProperty(voice_el, nameof(VoiceConfig.SttTimeoutMs), out var stt) && stt.TryGetInt32(out var stv) ? stv : base_voice?.SttTimeoutMs ?? 60000;
                string? stt_norm_model = TryGetString(voice_el, nameof(VoiceConfig.SttNormalizationModel)) ?? base_voice?.SttNormalizationModel;
                bool tts_enabled = TryGetProperty(voice_el, nameof(VoiceConfig.TtsEnabled), out var te)
                    ? te.ValueKind != JsonValueKind.False
                    : base_voice?.TtsEnabled ?? true;
                // Unlike the enabled flags, auto mode turns on only for the literal true, and it
                // defaults to false.
                bool tts_auto = TryGetProperty(voice_el, nameof(VoiceConfig.TtsAutoMode), out var ta) ? ta.ValueKind == JsonValueKind.True : base_voice?.TtsAutoMode ?? false;
                string? tts_voice = TryGetString(voice_el, nameof(VoiceConfig.TtsVoice)) ?? base_voice?.TtsVoice ?? "en_GB-cori-high.onnx";
                int tts_sample = TryGetProperty(voice_el, nameof(VoiceConfig.TtsSampleRate), out var ts) && ts.TryGetInt32(out var tsr) ? tsr : base_voice?.TtsSampleRate ?? 22050;
                string? tts_norm_model = TryGetString(voice_el, nameof(VoiceConfig.TtsNormalizationModel)) ?? base_voice?.TtsNormalizationModel;

                voice_config = new VoiceConfig
                {
                    SttEnabled = stt_enabled,
                    SttModel = stt_model,
                    SttMicDevice = stt_mic_device,
                    SttTimeoutMs = stt_timeout_ms,
                    SttNormalizationModel = stt_norm_model,
                    TtsEnabled = tts_enabled,
                    TtsAutoMode = tts_auto,
                    TtsVoice = tts_voice,
                    TtsSampleRate = tts_sample,
                    TtsNormalizationModel = tts_norm_model,
                };
            }

            // A fresh object is returned and current is never mutated, because its collections
            // were copied above. A failure partway through therefore leaves the caller's config as
            // it was.
            return new CyvaZaConfig
            {
                DefaultProvider = default_provider,
                DefaultModel = default_model,
                DefaultPermissionMode = default_permission_mode,
                ToolInvocationMode = tool_invocation_mode,
                ParallelToolExecution = parallel_tool_execution,
                ContextWindowTokens = context_window_tokens,
                Providers = providers,
                Models = loaded_models,
                PermissionRules = permission_rules,
                Hooks = hooks,
                Voice = voice_config,
            };
        }
        catch (JsonException ex)
        {
            // On a parse or read failure, a warning is logged when a logger is given, and none of
            // the file's values are applied. Exceptions of other types are not caught here and
            // reach Load's caller.
            if (logger != null)
                logger.LogWarning("Could not parse config file {Path}: {Message}", path, ex.Message);
            return current;
        }
        catch (IOException ex)
        {
            if (logger != null)
                logger.LogWarning("Could not read config file {Path}: {Message}", path, ex.Message);
            return current;
        }
    }

    /// <summary>
    /// Yields lazily, so nothing runs until the caller enumerates it. A missing key or a non-array
    /// value yields no rules, and each rule yielded carries the given verdict.
    /// </summary>
    private static IEnumerable<PermissionRule> ParsePermissionRules(JsonElement perms_el, PermissionVerdict verdict, string key)
    {
        if (TryGetProperty(perms_el, key, out var rules_el))
        {
            if (rules_el.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (var rule_el in rules_el.EnumerateArray())
            {
                // A rule that is not a string is skipped, as other non-string values are.
                var pattern = rule_el.ValueKind == JsonValueKind.String ? rule_el.GetString() : null;
                if (pattern != null)
                    yield return new PermissionRule(pattern, verdict, null);
            }
        }
    }

    /// <summary>
    /// Look up a JSON property by PascalCase key name.
    /// Checks the exact C# property name first, then falls back to a case-insensitive match.
    /// </summary>
    private static bool TryGetProperty(JsonElement el, string pascal_name, out JsonElement value)
    {
        // A non-object element, including a non-object root, reports every key as missing, which
        // makes callers keep their current values.
        if (el.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // Try exact match first (most common case)
        if (el.TryGetProperty(pascal_name, out value))
            return true;

        // Case-insensitive fallback
        foreach (var prop in el.EnumerateObject())
        {
            // The first case-insensitive match in document order wins. For example, with both
            // "defaultmodel" and "DEFAULTMODEL" present and no exact DefaultModel, the earlier one
            // is used.
            if (string.Equals(prop.Name, pascal_name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns null for a missing key, a JSON null or any non-string value, and every caller treats
    /// that as "not set".
    /// </summary>
    private static string? TryGetString(JsonElement el, string pascal_name)
        => TryGetProperty(el, pascal_name, out var val) && val.ValueKind == JsonValueKind.String ? val.GetString() : null;

    /// <summary>
    /// The value is lower-cased before matching, so "AcceptEdits" becomes "acceptedits" and maps to
    /// AcceptEdits. A null or unknown string yields null.
    /// </summary>
    private static PermissionMode? ParsePermissionMode(string? value) => value?.ToLowerInvariant() switch
    {
        "default"    => PermissionMode.Default,
        "acceptedits" => PermissionMode.AcceptEdits,
        "plan"       => PermissionMode.Plan,
        "auto"       => PermissionMode.Auto,
        _            => null,
    };

    /// <summary>
    /// Both "function-calling" and "FunctionCalling", which lower-cases to "functioncalling",
    /// select function calling.
    /// </summary>
    private static ToolInvocationMode? ParseToolInvocationMode(string? value) => value?.ToLowerInvariant() switch
    {
        "xml"                => ToolInvocationMode.Xml,
        "function-calling" or "functioncalling" => ToolInvocationMode.FunctionCalling,
        _                    => null,
    };

    /// <summary>
    /// Returning null for an unknown value lets the caller default the model's source to
    /// UserConfig.
    /// </summary>
    private static ModelInfoSource? ParseModelInfoSource(string? value) => value?.ToLowerInvariant() switch
    {
        "hardcoded"   => ModelInfoSource.Hardcoded,
        "providerapi" => ModelInfoSource.ProviderApi,
        "userconfig"  => ModelInfoSource.UserConfig,
        _             => null,
    };

    /// <summary>
    /// Nullable bool from JSON property. Missing or non-boolean values return null.
    /// </summary>
    private static bool? TryGetNullableBool(JsonElement el, string pascal_name)
    {
        // Keeping "absent" distinct from false lets a model overlay leave a capability unset. A
        // string such as "true" also yields null.
        if (!TryGetProperty(el, pascal_name, out var val)) return null;
        return val.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
