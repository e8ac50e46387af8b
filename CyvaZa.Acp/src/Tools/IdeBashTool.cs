using System.Text;
using System.Text.Json;
using CyvaZa.Acp.Client;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Server;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Acp.Tools;

/// <summary>
/// Decorator over <see cref="BashTool"/> that routes shell execution through the
/// IDE's terminal when a session is available. The model sees the same
/// <c>Bash</c> tool descriptor either way — the routing is invisible.
///
/// Flow when a session is available:
///   1. <c>terminal/create</c> — IDE returns a terminal id and starts the command.
///   2. <c>terminal/wait_for_exit</c> — block until exit, capped by a per-call
///      timeout (default 120s).
///   3. <c>terminal/output</c> — pull whatever the spawned process emitted.
///   4. <c>terminal/release</c> — release the IDE-side terminal so it doesn't leak
///      (after a <c>terminal/kill</c> when the wait timed out).
///
/// Flow when there is no session or <c>terminal/create</c> fails: forward to the
/// inner tool unchanged. Same tool surface, no behavioural mode swapping
/// at the call site.
/// </summary>
public sealed class IdeBashTool : ITool
{
    private readonly ITool _fallback;
    private readonly AcpServer _server;
    private readonly ILogger<IdeBashTool>? _logger;

    public IdeBashTool(ITool fallback, AcpServer server, ILogger<IdeBashTool>? logger = null)
    {
        _fallback = fallback;
        _server = server;
        _logger = logger;
    }

    public ToolDescriptor Descriptor => _fallback.Descriptor;

    public async Task<ToolResult> ExecuteAsync(
        JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token)
    {
        // No session → use the local executor.
        string? session_id = (context as ISessionAware)?.SessionId;
        // Without a session, the original input goes to the local tool untouched, so its own
        // validation and errors apply.
        if (session_id is null)
        {
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        string? command = input.TryGetProperty("command", out JsonElement commandEl) ? commandEl.GetString() : null;
        // A missing or non-integer "timeout" gets 120000 ms, which is two minutes and matches the
        // default in the class summary.
        int timeout_ms = input.TryGetProperty("timeout", out JsonElement timeoutEl) && timeoutEl.TryGetInt32(out int t) ? t : ToolConstants.DefaultTimeoutMs;

        if (string.IsNullOrWhiteSpace(command))
        {
            return new ToolResult("Error: 'command' is required and must be a non-empty string", IsError: true);
        }

        // Wrap the command for the platform shell.
        (string shell, string[] shell_args) = WrapForShell(command);

        TerminalCreateResult create;
        try
        {
            create = await _server.TerminalCreateAsync(
                session_id: session_id,
                command: shell,
                args: shell_args,
                cwd: context.WorkingDirectory,
                env: EnvSelector.BuildForIdeTerminal(),
                output_byte_limit: 1024 * 1024, // 1 MiB scrollback ceiling
                cancellation_token: cancellation_token);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation propagates instead of being retried locally, so a cancelled turn
            // never starts a second run.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "IDE-side terminal/create failed; falling back to local Bash");
            return await _fallback.ExecuteAsync(input, context, cancellation_token);
        }

        // Wait for exit with a per-call timeout.
        TerminalWaitForExitResult wait;
        // The linked source fires on either the caller's token or the per-call timeout, and both
        // arrive at the catch below.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token))
        {
            timeout.CancelAfter(timeout_ms);
            try
            {
                wait = await _server.TerminalWaitForExitAsync(session_id, create.TerminalId, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill first so the process stops, then read what it produced. The read passes no
                // token because the linked one is already cancelled.
                await TryKillAsync(session_id, create.TerminalId);
                TerminalOutputResult partial = await _server.TerminalOutputAsync(session_id, create.TerminalId, default);
                await TryReleaseAsync(session_id, create.TerminalId);
                // The caller's cancel ends the turn as cancelled; only the timeout is a result.
                cancellation_token.ThrowIfCancellationRequested();
                return new ToolResult(
                    Content: $"Error: Command timed out after {timeout_ms}ms\n{partial.Output}",
                    IsError: true);
            }
        }

        // The IDE may take a beat to flush per-terminal bookkeeping between
        // wait_for_exit return and output read; pulling immediately tends to
        // observe a stale snapshot missing the last few lines.
        await Task.Delay(500, CancellationToken.None);
        // Output is read before the release on the next line, because release frees the IDE-side
        // terminal.
        TerminalOutputResult output = await _server.TerminalOutputAsync(session_id, create.TerminalId, default);
        await TryReleaseAsync(session_id, create.TerminalId);

        var sb = new StringBuilder();
        if (output.Truncated)
        {
            // The IDE limit drops bytes from the start, so the marker goes ahead of the output
            // that remains.
            sb.AppendLine("[Output truncated from start: exceeded IDE byte limit]");
        }
        sb.Append(output.Output);
        // A missing exit code counts as success. Only a non-zero code is appended, and only that
        // flags the result as an error.
        if (wait.ExitCode is int code && code != 0)
        {
            sb.AppendLine();
            sb.Append("Exit code: ").Append(code);
        }

        return new ToolResult(
            Content: sb.ToString(),
            IsError: wait.ExitCode.HasValue && wait.ExitCode.Value != 0);
    }

    /// <summary>
    /// Wrap the command for the platform shell: Windows uses <c>cmd /c</c>,
    /// everything else uses <c>bash -lc</c>. The wrapping has to happen here
    /// rather than on the IDE side because <c>terminal/create</c>'s command
    /// argument is the executable path, not a shell line.
    /// </summary>
    private static (string Executable, string[] Args) WrapForShell(string command) =>
        OperatingSystem.IsWindows()
            ? ("cmd", new[] { "/c", command })
            : ("bash", new[] { "-lc", command });

    /// <summary>
    /// This is a best-effort kill that never throws, so a kill failure cannot hide the command's
    /// result or its timeout message.
    /// </summary>
    private async Task TryKillAsync(string session_id, string terminal_id)
    {
        try
        {
            // No token is passed, so the command is still killed when the caller has cancelled.
            await _server.TerminalKillAsync(session_id, terminal_id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Kill failures are non-fatal, but log so we can see them
            // when investigating leaks.
            _logger?.LogDebug(ex, "terminal/kill failed for {TerminalId}", terminal_id);
        }
    }

    /// <summary>Best-effort <c>terminal/release</c>, never throws; without it the IDE keeps the
    /// terminal open.</summary>
    private async Task TryReleaseAsync(string session_id, string terminal_id)
    {
        try
        {
            await _server.TerminalReleaseAsync(session_id, terminal_id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "terminal/release failed for {TerminalId}", terminal_id);
        }
    }
}
