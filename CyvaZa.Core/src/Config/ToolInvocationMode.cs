namespace CyvaZa.Core.Config;

/// <summary>
/// Selects how the agent advertises its tool surface to the model.
///
/// <see cref="Xml"/> — inject tool descriptors as text in the system prompt and
/// parse <c>&lt;tool_call&gt;</c> blocks out of the model's text response
/// (re-prompting on malformed markup). Lowest common denominator: works with
/// any chat-completions endpoint regardless of whether it advertises native
/// function-calling support.
///
/// <see cref="FunctionCalling"/> — forward tools as <c>AIFunction</c> entries on
/// the <c>ChatOptions</c> object so the provider's native tool-call channel
/// handles argument validation and parallel-call semantics.
/// </summary>
public enum ToolInvocationMode
{
    /// <summary>
    /// Tool calls are recovered from response text, so the endpoint needs no native tool-call
    /// support.
    /// </summary>
    Xml,
    /// <summary>
    /// The endpoint must accept tools on ChatOptions.
    /// </summary>
    FunctionCalling,
}
