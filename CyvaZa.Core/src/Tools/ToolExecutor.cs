/*
 * Runs one named tool call through a fixed sequence: registry lookup, a permission request on the
 * context, an optional pre-use hook, the tool itself, an optional post-use hook, then a debug log
 * with its duration. Unknown tools, denials, hook aborts and tool exceptions come back as error
 * results, not exceptions; only cancellation propagates.
 */
namespace CyvaZa.Core.Tools;

using System.Diagnostics;
using System.Text.Json;
using CyvaZa.Core.Hooks;
using CyvaZa.Core.Permissions;
using Microsoft.Extensions.Logging;

public sealed class ToolExecutor {
    private readonly ToolRegistry _registry;
    private readonly ILogger<ToolExecutor> _logger;
    private readonly HookRunner? _hook_runner;

    public ToolExecutor(
        ToolRegistry registry,
        ILogger<ToolExecutor> logger,
        HookRunner? hook_runner = null) {
        _registry = registry;
        _logger = logger;
        _hook_runner = hook_runner;
    }

    public async Task<ToolResult> ExecuteAsync(
        string tool_name,
        JsonElement input,
        IToolContext context,
        CancellationToken cancellation_token,
        string? tool_call_id = null,
        Action? on_executing = null) {
        var tool = _registry.GetTool(tool_name);
        if (tool == null) {
            return new ToolResult("Unknown tool: " + tool_name, IsError: true);
        }

        // Permission is asked before any hook, so a denial skips both hooks; only denials are
        // flagged recoverable.
        PermissionDecision decision = await context.RequestPermissionAsync(tool.Descriptor, input, cancellation_token, tool_call_id);
        if (decision.Verdict == PermissionVerdict.Deny) {
            return new ToolResult("Permission denied: " + decision.Reason, IsError: true, IsRecoverable: true);
        }

        if (_hook_runner != null) {
            HookResult pre_result = await _hook_runner.RunAsync(HookType.PreToolUse, tool.Descriptor, input, cancellation_token);
            if (pre_result.ShouldAbort) {
                return new ToolResult("Aborted by hook: " + pre_result.Reason, IsError: true);
            }
        }

        // Fires only once permission and the pre-use hook have passed, just before the tool runs.
        on_executing?.Invoke();

        // Only contexts implementing the tracking interface get the call id; clearing it in
        // finally keeps it from leaking into later calls, even after an exception or cancellation.
        var tracking_context = context as ITrackingToolContext;
        tracking_context?.SetCurrentToolCallId(tool_call_id);

        var stopwatch = Stopwatch.StartNew();
        ToolResult result;
        try {
            result = await tool.ExecuteAsync(input, context, cancellation_token);
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) {
            result = new ToolResult("Tool error: " + ex.Message, IsError: true);
        } finally {
            tracking_context?.SetCurrentToolCallId(null);
        }
        stopwatch.Stop();

        if (_hook_runner != null) {
            // The hook's own result is ignored; it is passed the tool result, error results
            // included.
            await _hook_runner.RunAsync(HookType.PostToolUse, tool.Descriptor, input, cancellation_token, result);
        }

        _logger.LogDebug(
            "Tool {Name} executed in {Duration}ms (error={IsError})",
            tool_name,
            stopwatch.ElapsedMilliseconds,
            result.IsError);

        return result;
    }
}
