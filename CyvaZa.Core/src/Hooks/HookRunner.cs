using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Tools;

namespace CyvaZa.Core.Hooks;

/// <summary>
/// Manages and fires config-defined hook processes.
///
/// Hook commands are bash one-liners run in the session's working directory with access to env vars.
/// Hooks are serialized: each hook runs to completion before the next fires.
///
/// A hook exiting with code 2 aborts the pending tool call. PreToolUse hooks that time out or
/// throw also abort the call.
/// </summary>
public sealed class HookRunner
{
    private readonly IReadOnlyList<HookDefinition> _hooks;
    private readonly string _working_directory;
    private readonly ILogger<HookRunner> _logger;

    public HookRunner(IReadOnlyList<HookDefinition> hooks, string working_directory, ILogger<HookRunner> logger)
    {
        _hooks = hooks;
        _working_directory = working_directory;
        _logger = logger;
    }

    /// <summary>
    /// Fire all hooks matching the given type and optional tool name filter.
    /// </summary>
    public async Task<HookResult> RunAsync(HookType type, ToolDescriptor tool, System.Text.Json.JsonElement input, CancellationToken cancellation_token, Tools.ToolResult? tool_result = null)
    {
        var matching = _hooks.Where(h => h.Type == type)
            .Where(h => h.ToolNameFilter == null || h.ToolNameFilter.Equals(tool.Name, StringComparison.OrdinalIgnoreCase)
                                          || h.ToolNameFilter == "*");

        HookResult? failure = null;
        foreach (var hook in matching)
        {
            try
            {
                // All placeholders are replaced in one pass, so a placeholder inside the input or
                // result text stays text. {result} is spliced in only when a tool result is available.
                string cmd = Regex.Replace(hook.Command, @"\{(tool|input|result)\}", m => m.Value switch
                {
                    "{tool}" => ShellEscape(tool.Name),
                    "{input}" => ShellEscape(input.ToString()),
                    _ => tool_result != null ? ShellEscape(tool_result.Content) : m.Value,
                });

                using var timeout_cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(hook.TimeoutMs));
                using var linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, timeout_cts.Token);
                var env_vars = new Dictionary<string, string>
                {
                    ["TOOL_NAME"] = tool.Name,
                    ["TOOL_INPUT"] = input.ToString(),
                    ["HOOK_TYPE"] = type.ToString(),
                };

                if (tool_result != null)
                {
                    // Truncate result to avoid blowing up env var limits
                    env_vars["TOOL_RESULT"] = tool_result.Content[..Math.Min(tool_result.Content.Length, 10000)];
                    env_vars["TOOL_IS_ERROR"] = tool_result.IsError.ToString();
                }

                var result = await CliWrap.Cli.Wrap("bash")
                    .WithArguments(["-c", cmd])
                    .WithWorkingDirectory(_working_directory)
                    .WithEnvironmentVariables(env_vars)
                    .WithValidation(CliWrap.CommandResultValidation.None)
                    .ExecuteBufferedAsync(linked_cts.Token);

                _logger.LogDebug("Hook '{Command}' for {Type}/{Tool} exited with code {Code}",
                    hook.Command, type, tool.Name, result.ExitCode);

                // Exit code 2 = abort (pre-tool hooks only, but harmless elsewhere)
                if (result.ExitCode == 2)
                {
                    return new HookResult(
                        true,
                        $"Hook aborted: {result.StandardOutput.Trim()}",
                        result.StandardOutput
                    );
                }

                if (result.ExitCode != 0 && type == HookType.PreToolUse)
                {
                    _logger.LogWarning("Pre-tool hook failed (exit {Code}): {Stderr}",
                        result.ExitCode, result.StandardError);
                }
            }
            catch (OperationCanceledException)
            when (!cancellation_token.IsCancellationRequested)
            {
                _logger.LogWarning("Hook timed out after {Timeout}ms: {Command}", hook.TimeoutMs, hook.Command);

                // Timed-out PreToolUse hooks block the tool — safer default than silently skipping.
                if (type == HookType.PreToolUse)
                {
                    return new HookResult(
                        true,
                        $"PreToolUse hook timed out after {hook.TimeoutMs}ms: {hook.Command}",
                        null
                    );
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hook execution failed: {Command}", hook.Command);

                // Failed PreToolUse hooks block too — treat as implicit abort.
                if (type == HookType.PreToolUse)
                {
                    return new HookResult(true, $"PreToolUse hook threw an exception: {ex.Message}", null);
                }
                // Other hooks go on to the next match, as after a timeout; the first failure is reported.
                failure ??= new HookResult(false, null, "Hook failed: " + ex.Message);
            }
        }

        return failure ?? new HookResult(false, null, null);
    }

    private static string ShellEscape(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
