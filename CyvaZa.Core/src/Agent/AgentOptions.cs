using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;

namespace CyvaZa.Core.Agent;

/// <summary>
/// Settings for one agent session. Model, ContextWindowTokens and ThinkingBudgetTokens are settable
/// after construction; the rest are fixed once initialised.
/// </summary>
public sealed record AgentOptions
{
    public required string WorkingDirectory { get; init; }
    public required string Model { get; set; }
    public string? SessionId { get; init; }
    public string SystemPrompt { get; init; } = "";
    public PermissionMode InitialPermissionMode { get; init; }
    public int MaxTurns { get; init; } = 200;
    /// <summary>
    /// Fraction of ContextWindowTokens, e.g. 0.9 × 200,000 = 180,000 tokens.
    /// </summary>
    public double CompactionThreshold { get; init; } = 0.9;
    public int ContextWindowTokens { get; set; } = 200_000;
    public ToolInvocationMode ToolInvocationMode { get; init; }
    /// <summary>
    /// Null and empty are distinct values here: null allows every tool, an empty list none.
    /// </summary>
    public IReadOnlyList<string>? AllowedToolNames { get; init; }
    public bool IsSubAgent { get; init; }

    /// <summary>Circuit breaker: stop after this many consecutive tool errors.</summary>
    public int MaxConsecutiveErrors { get; init; } = 10;

    /// <summary>When true, tools may run in parallel.</summary>
    public bool ParallelToolExecution { get; init; } = true;

    /// <summary>Max tokens to request from the model for output. Default 16384.</summary>
    public int MaxOutputTokens { get; init; } = 16384;

    /// <summary>Extended thinking budget in tokens.</summary>
    public int ThinkingBudgetTokens { get; set; }

    /// <summary>Additional directories the agent is allowed to work in beyond WorkingDirectory.</summary>
    public IReadOnlyList<string>? AdditionalDirectories { get; init; }
}
