using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvaZa.Acp.Client;
using CyvaZa.Acp.Protocol;
using CyvaZa.Acp.Server;
using CyvaZa.Acp.Tools;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Tools;

namespace CyvaZa.Acp.Context;

/// <summary>
/// Tool context for ACP server mode. Manages its own permission state
/// and delegates all IDE interactions to the <see cref="AcpServer"/>.
///
/// <para>
/// All IDE communication goes through <see cref="AcpServer"/>, which
/// correlates responses and enqueues notifications for the session
/// handler to send.
/// </para>
///
/// <para>
/// This context is per-session (one per <c>session/new</c> / <c>session/load</c>).
/// </para>
/// </summary>
public sealed class AcpToolContext : IToolContext, ISessionAware, ITrackingToolContext
{
    private readonly string _working_directory;
    private readonly PermissionEvaluator _permission_evaluator;
    private readonly AcpServer _server;
    private readonly string _session_id;
    private readonly IPermissionRulePersister? _rule_persister;
    private string? _current_tool_call_id;

    public AcpToolContext(
        string working_directory,
        PermissionMode initial_mode,
        PermissionEvaluator permission_evaluator,
        AcpServer server,
        string session_id,
        IPermissionRulePersister? rule_persister = null)
    {
        _working_directory = working_directory;
        _permission_evaluator = permission_evaluator;
        _server = server;
        _session_id = session_id;
        _rule_persister = rule_persister;
        CurrentPermissionMode = initial_mode;
    }

    // ── IToolContext ──

    public string WorkingDirectory => _working_directory;

    public PermissionMode CurrentPermissionMode { get; set; }

    public bool IsPlanMode { get; set; }

    /// <summary>Current session id. Implements <see cref="ISessionAware"/>.</summary>
    public string SessionId => _session_id;

    /// <summary>
    /// The tool_call_id of the tool currently executing,
    /// or <c>null</c> if no tool call is in flight. Used by
    /// agent-to-client requests (<c>session/create_elicitation</c>)
    /// to associate the request with the tool call in the ACP wire protocol.
    /// </summary>
    public string? CurrentToolCallId => _current_tool_call_id;

    public void SetCurrentToolCallId(string tool_call_id)
    {
        // Nothing in this class clears the id, so it stays set until the next call replaces it.
        _current_tool_call_id = tool_call_id;
    }

    /// <summary>
    /// Ask the IDE's user for permission to run <paramref name="tool"/>.
    /// Uses the permission evaluator first for rule-based decisions.
    /// If the decision requires an <c>ask</c> verdict, sends
    /// <c>session/request_permission</c> to the IDE and returns the user's choice.
    /// </summary>
    public async Task<PermissionDecision> RequestPermissionAsync(
        ToolDescriptor tool,
        JsonElement input,
        CancellationToken cancellation_token,
        string? tool_call_id = null)
    {
        // Mode and plan flag are settable at any time, so they are read once to give the evaluator
        // one consistent pair.
        var mode = CurrentPermissionMode;
        var is_plan = IsPlanMode;
        var decision = _permission_evaluator.Evaluate(tool, input, mode, is_plan);

        // Any verdict other than Allow or Deny falls through to prompting the user.
        if (decision.Verdict == PermissionVerdict.Allow || decision.Verdict == PermissionVerdict.Deny)
        {
            return decision;
        }

        // "ask" verdict → ask the IDE's user via session/request_permission.
        // Use the caller-supplied tool_call_id; otherwise generate a short one.
        var effective_id = tool_call_id ?? Guid.NewGuid().ToString("N")[..12];

        var tool_call = new ToolCallStartUpdate(
            ToolCallId: effective_id,
            Title: tool.Name,
            Kind: AcpToolKindMap.ForToolName(tool.Name),
            Status: "pending",
            Content: null,
            Locations: null,
            RawInput: input.ValueKind != default ? input : null);

        var options = new[]
        {
            new PermissionOption("allow_once", "Allow once", "allow_once"),
            new PermissionOption("allow_always", "Always allow", "allow_always"),
            new PermissionOption("reject_once", "Reject", "reject_once"),
            new PermissionOption("reject_always", "Always reject", "reject_always"),
        };

        // Register a wait under the session so a session/cancel
        // notification from the client can fire it. The linked token
        // composes the per-request token with the registry's CTS; we need
        // to disambiguate cancel (linked fires, caller token doesn't) vs.
        // genuine caller-token cancellation by comparing.
        var owning_session = _server.TryGetSession(_session_id, out var s) ? s : null;
        // Without a registered session there is nothing to fire on session/cancel, so a plain
        // linked source stands in. Both paths yield a source this method owns and disposes.
        var linked = owning_session?.RegisterPermissionWait(effective_id, cancellation_token)
            ?? CancellationTokenSource.CreateLinkedTokenSource(cancellation_token);

        PermissionOutcome outcome;
        // When the caller's own token fires, the filter is false and the
        // OperationCanceledException propagates to the caller rather than becoming a Deny.
        try
        {
            outcome = await _server.RequestPermissionAsync(
                _session_id, tool_call, options, linked.Token);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !cancellation_token.IsCancellationRequested)
        {
            // Cancelled by session/cancel, not by the caller's own token.
            return new PermissionDecision(PermissionVerdict.Deny, "Permission prompt cancelled by session/cancel.");
        }
        finally
        {
            // The wait is removed before the source is disposed, so a later session/cancel for
            // this id never reaches a disposed source.
            owning_session?.RemovePermissionWait(effective_id);
            linked.Dispose();
        }

        // The call can also return normally after session/cancel has fired the linked source, for
        // example with a cancelled outcome. This re-check keeps that case reporting the
        // session/cancel reason instead of the generic one. IsCancellationRequested can still be
        // read after Dispose.
        if (linked.IsCancellationRequested && !cancellation_token.IsCancellationRequested)
        {
            return new PermissionDecision(PermissionVerdict.Deny, "Permission prompt cancelled by session/cancel.");
        }

        // allow_always and reject_always add a rule to the shared evaluator and the persister.
        // Unrecognised option ids and outcome types end as Deny.
        return outcome switch
        {
            SelectedPermissionOutcome { OptionId: "allow_once" } => new PermissionDecision(PermissionVerdict.Allow),
            SelectedPermissionOutcome { OptionId: "allow_always" } => ApplyAlwaysAllow(tool, input),
            SelectedPermissionOutcome { OptionId: "reject_once" } => new PermissionDecision(PermissionVerdict.Deny, "Rejected by IDE user."),
            SelectedPermissionOutcome { OptionId: "reject_always" } => ApplyAlwaysReject(tool, input),
            CancelledPermissionOutcome => new PermissionDecision(PermissionVerdict.Deny, "Permission prompt cancelled."),
            _ => new PermissionDecision(PermissionVerdict.Deny, "Unknown permission outcome."),
        };
    }

    /// <summary>
    /// Ask the IDE's user a question via elicitation.
    /// Sends <c>session/create_elicitation</c> to the IDE and returns the
    /// response, or empty string on cancel / timeout.
    /// </summary>
    public async Task<string> AskUserAsync(string question, CancellationToken cancellation_token)
    {
        // The schema asks for a single required string property named "answer", which is the only
        // field read back below.
        var params_json = JsonSerializer.SerializeToElement(new
        {
            type = "object",
            properties = new
            {
                answer = new
                {
                    type = "string",
                    description = "Free-form response to the agent's question.",
                },
            },
            required = new[] { "answer" },
        });

        var result = await _server.CreateElicitationAsync(
            _session_id, question, params_json, cancellation_token, _current_tool_call_id);

        // Decline, cancel, a null result and missing content all map to an empty string, so
        // callers cannot tell them apart from an empty answer.
        if (result is null || result.Action != "accept" || !result.Content.HasValue)
        {
            return string.Empty;
        }

        var response = result.Content.Value;
        if (response.ValueKind == JsonValueKind.Object
            && response.TryGetProperty("answer", out var answer)
            && answer.ValueKind == JsonValueKind.String)
        {
            return answer.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Stream a text chunk to the IDE via session/update.
    /// </summary>
    public void ReportProgress(string message)
    {
        // Only enqueues the notification; the session handler sends it later, and this method
        // neither waits nor reports delivery.
        _server.EnqueueNotification(new SessionUpdateParams(
            SessionId: _session_id,
            Update: new AgentMessageChunkUpdate(
                Content: new TextContentBlock(message))));
    }

    /// <summary>
    /// Apply an "allow always" outcome: add an allow rule to the evaluator the
    /// server's sessions share AND persist it via <see cref="IPermissionRulePersister"/>
    /// so the rule survives across sessions/restarts.
    /// </summary>
    private PermissionDecision ApplyAlwaysAllow(ToolDescriptor tool, JsonElement input)
    {
        var specifier = ToolSpecifier.BuildSpecifier(tool, input);
        _permission_evaluator.AddAllowRule(specifier);

        // With no persister, the allow rule lasts only as long as this evaluator.
        if (_rule_persister is not null)
        {
            _rule_persister.PersistAllow(specifier);
        }

        return new PermissionDecision(PermissionVerdict.Allow);
    }

    /// <summary>
    /// Apply an "reject always" outcome: add a deny rule to the shared evaluator and persist the
    /// rejection via <see cref="IPermissionRulePersister"/>.
    /// </summary>
    private PermissionDecision ApplyAlwaysReject(ToolDescriptor tool, JsonElement input)
    {
        var specifier = ToolSpecifier.BuildSpecifier(tool, input);
        _permission_evaluator.AddDenyRule(specifier);

        if (_rule_persister is not null)
        {
            _rule_persister.PersistDeny(specifier);
        }

        return new PermissionDecision(PermissionVerdict.Deny, "Rejected by IDE user (always).");
    }
}
