namespace CyvaZa.Core.Agent;

/// <summary>
/// Why the agent loop ended for the current prompt. Mirrors the ACP
/// <c>StopReason</c> enum and is returned by <see cref="AgentLoop.RunAsync"/>
/// so surfaces (CLI, ACP) can branch on why a turn finished — produce a user
/// message, escalate to an external monitor, decide whether to retry, etc.
/// </summary>
public enum AgentStopReason
{
    /// <summary>The model finished naturally (the loop's normal exit path).</summary>
    EndTurn,
    /// <summary>The configured <c>max_tokens</c> limit was hit on the response.</summary>
    MaxTokens,
    /// <summary>The provider/client returned a turn-limit error before producing a response.</summary>
    MaxTurnRequests,
    /// <summary>The model declined to continue.</summary>
    Refusal,
    /// <summary>The caller's <see cref="System.Threading.CancellationToken"/> was triggered.</summary>
    Cancelled,
    /// <summary>No model could be resolved from settings or the open client.</summary>
    NoModelConfigured,
}
