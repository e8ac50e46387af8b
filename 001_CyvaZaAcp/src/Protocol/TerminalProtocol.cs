using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Missing "truncated" or "exitStatus" in the JSON falls back to false and null, so only "output"
/// has to be sent.
/// </summary>
public sealed record TerminalOutputResult(
    [property: JsonPropertyName("output")] string Output,
    [property: JsonPropertyName("truncated")] bool Truncated = false,
    [property: JsonPropertyName("exitStatus")] ExitStatus? ExitStatus = null);

public sealed record TerminalWaitForExitParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("terminalId")] string TerminalId);

public sealed record TerminalWaitForExitResult(
    [property: JsonPropertyName("exitStatus")] ExitStatus ExitStatus);

/// <summary>
/// Both fields default to null, so a status may carry an exit code, a signal name, or neither.
/// </summary>
public sealed record ExitStatus(
    [property: JsonPropertyName("exitCode")] int? ExitCode = null,
    [property: JsonPropertyName("signal")] string? Signal = null);

public sealed record TerminalReleaseParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("terminalId")] string TerminalId);

public sealed record TerminalKillParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("terminalId")] string TerminalId);
