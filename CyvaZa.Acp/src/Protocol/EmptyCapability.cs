namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Structure of an empty capability.
/// </summary>
public sealed record EmptyCapability();
