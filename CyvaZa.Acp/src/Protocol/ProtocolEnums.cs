namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Wire values for the <c>kind</c> discriminator on permission options.
/// </summary>
public static class PermissionOptionKinds
{
    /// <summary>
    /// These strings go on the wire unchanged, so renaming one breaks clients that compare against
    /// it.
    /// </summary>
    public const string AllowOnce = "allow_once";
    public const string AllowAlways = "allow_always";
    public const string RejectOnce = "reject_once";
    public const string RejectAlways = "reject_always";
}

/// <summary>
/// Wire values for the <c>category</c> discriminator on session config
/// options.
/// </summary>
public static class SessionConfigOptionCategories
{
    /// <summary>
    /// Category values the client uses to group session config options.
    /// </summary>
    public const string Mode = "mode";
    public const string Model = "model";
    public const string ThoughtLevel = "thought_level";
}

/// <summary>
/// Wire values for the <c>type</c> discriminator on session config options.
/// </summary>
public static class SessionConfigOptionTypes
{
    /// <summary>
    /// Single-value select config option kind.
    /// </summary>
    public const string Select = "select";
}

/// <summary>
/// Wire values for the <c>type</c> discriminator on MCP server config
/// entries. A config blob without a <c>type</c> discriminator
/// is treated as <see cref="Stdio"/> for back-compatibility.
/// </summary>
public static class McpServerTypes
{
    /// <summary>
    /// The stdio value is also the fallback when a server config has no "type".
    /// </summary>
    public const string Stdio = "stdio";
    public const string Http = "http";
    public const string Sse = "sse";
}

/// <summary>
/// Wire values for ACP authentication method descriptors.
/// </summary>
public static class AuthMethodTypes
{
    /// <summary>Agent-initiated authentication flow.</summary>
    public const string Agent = "agent";

    /// <summary>Terminal handoff authentication flow.</summary>
    public const string Terminal = "terminal";

    /// <summary>Environment-variable credential method.</summary>
    public const string EnvVar = "env_var";
}

/// <summary>
/// Wire values for the <c>action</c> discriminator on elicitation
/// completion events.
/// </summary>
public static class ElicitationActions
{
    /// <summary>
    /// These three values are the full set of elicitation actions listed here.
    /// </summary>
    public const string Accept = "accept";
    public const string Decline = "decline";
    public const string Cancel = "cancel";
}

/// <summary>
/// Wire values for the <c>mode</c> discriminator on ACP elicitation requests.
/// </summary>
public static class ElicitationModes
{
    /// <summary>
    /// Form and url are the only elicitation modes defined here.
    /// </summary>
    public const string Form = "form";
    public const string Url = "url";
}
