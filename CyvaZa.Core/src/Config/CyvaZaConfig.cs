using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Config
{
    /// <summary>
    /// Configuration for the agent. All properties have sensible defaults;
    /// this type is read-only after construction and safe for concurrent access.
    /// </summary>
    public sealed class CyvaZaConfig
    {
        public string DefaultProvider { get; init; } = "anthropic";
        public string? DefaultModel { get; init; }
        /// <summary>
        /// No initializer, so the default is the enum's zero value; the same holds for
        /// ToolInvocationMode.
        /// </summary>
        public PermissionMode DefaultPermissionMode { get; init; }
        public bool ParallelToolExecution { get; init; } = true;
        public int ContextWindowTokens { get; init; } = 200_000;
        public int MaxOutputTokens { get; init; } = 16_384;

        /// <summary>
        /// IDE tool reverse calls made by <c>AcpServer</c> wait for the
        /// IDE's response for at most this long before failing. Covers the
        /// whole round trip: the call is queued on the IDE's dispatcher, run
        /// there, and its response written back. An IDE that is frozen,
        /// crashed, or blocked on a modal dialog never replies, and without
        /// this bound the agent awaits that reply forever. The default is
        /// comfortably longer than the slowest normal IDE operation (a Roslyn
        /// rename across a large solution finishes in seconds), so a timeout
        /// aborts a genuinely stuck call rather than a slow-but-working one.
        /// </summary>
        public int IdeReverseCallTimeoutSeconds { get; init; } = 30;

        /// <summary>
        /// <c>AcpContentMapper</c> inlines a resource-linked file's content into the
        /// prompt only when the file is at most this many bytes. Larger ones are
        /// reported but not inlined. Overridable per config file.
        /// </summary>
        public int MaxInlineFileBytes { get; init; } = 262_144;

        /// <summary>
        /// Each key equals its entry's Name. Assigning Providers in an initializer replaces the
        /// whole dictionary, so these three defaults are gone unless restated.
        /// </summary>
        public Dictionary<string, ProviderConfig> Providers { get; init; } = new()
        {
            ["anthropic"] = new ProviderConfig { Name = "anthropic", ApiKeyEnvVar = "ANTHROPIC_API_KEY" },
            ["opencode-go"] = new ProviderConfig { Name = "opencode-go", ApiKeyEnvVar = "OPENCODE_API_KEY" },
            ["lr-ai-gateway"] = new ProviderConfig { Name = "lr-ai-gateway", ApiKeyEnvVar = "LR_AI_GATEWAY_API_KEY" },
        };

        /// <summary>
        /// Empty by default. Assigning one of these lists replaces it rather than adding to it.
        /// </summary>
        public List<ModelInfo> Models { get; init; } = [];
        public List<PermissionRule> PermissionRules { get; init; } = [];
        public List<HookDefinition> Hooks { get; init; } = [];
        public ToolInvocationMode ToolInvocationMode { get; init; }
        /// <summary>
        /// Null when no voice section is given; callers get concrete normalization models only
        /// through VoiceConfig.ResolveDefaults.
        /// </summary>
        public VoiceConfig? Voice { get; init; }
    }
}
