using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// A list of name/value objects rather than a JSON map, as the client expects for terminal/create.
/// </summary>
public sealed record TerminalEnvVar(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value);

/// <summary>
/// Command is the executable, not a shell line, so callers wrap shell syntax themselves. With a null
/// OutputByteLimit the client keeps all output.
/// </summary>
public sealed record TerminalCreateParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("args")] string[]? Args = null,
    [property: JsonPropertyName("env")] TerminalEnvVar[]? Env = null,
    [property: JsonPropertyName("cwd")] string? WorkingDirectory = null,
    [property: JsonPropertyName("outputByteLimit")] int? OutputByteLimit = null);

/// <summary>
/// The id names the terminal in every later terminal/* call.
/// </summary>
public sealed record TerminalCreateResult(
    [property: JsonPropertyName("terminalId")] string TerminalId);

public sealed record TerminalOutputParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("terminalId")] string TerminalId);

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

/// <summary>
/// Clients answer terminal/wait_for_exit with exitCode and signal at the top level, not nested in an
/// exitStatus object as terminal/output does.
/// </summary>
public sealed record TerminalWaitForExitResult(
    [property: JsonPropertyName("exitCode")] int? ExitCode = null,
    [property: JsonPropertyName("signal")] string? Signal = null);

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
