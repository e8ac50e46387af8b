namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Protocol-level JSON-RPC error codes.
/// </summary>
public static class AcpErrorCodes
{
    /// <summary>
    /// Error code for a cancelled request.
    /// </summary>
    public const int CancelledRequest = -32800;
}
