using System.Text.Json;
using System.Text.Json.Nodes;
using CyvaZa.Core.Config;
using CyvaZa.Core.Permissions;
using CyvaZa.Core.Providers;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Core.Agent;

/// <summary>
/// Drives one user request through repeated model turns until the model stops calling tools, the
/// turn limit is reached, the circuit breaker opens or cancellation is requested. It subscribes to
/// the holder's Changed event, so Dispose must be called to release that subscription.
/// </summary>
public sealed class AgentLoop : IDisposable
{
    private readonly IChatClientHolder _holder;
    private readonly ToolRegistry _tool_registry;
    private readonly ToolExecutor _tool_executor;
    private readonly AgentOptions _options;
    private readonly List<ChatMessage> _messages = [];
    private readonly ILogger<AgentLoop> _logger;
    private readonly CompactionService? _compaction_service;
    private readonly CircuitBreaker _circuit_breaker;
    /// <summary>
    /// Kept as a depth counter instead of a flag so a nested or overlapping RunAsync does not clear
    /// IsRunning while another run is still inside the loop.
    /// </summary>
    private int _running_depth;

    // Tracks whether the base system prompt needs to be re-rendered with new model info.
    // Flipped to true whenever the holder emits Changed so the next EnsureSystemPrompt
    // (which runs at the start of each turn) picks up the fresh context window / knowledge cutoff.
    private volatile bool _system_prompt_dirty;

    // Refresh context window on every model swap. Reading holder.CurrentModelInfo at each
    // turn would also work, but capturing it here keeps the per-turn hot path a simple volatile
    // read and makes the "what's active right now" state observable via a single field.
    private volatile int _active_context_window;

    // Captured from the most recent streaming response. Cleared at the start of each streaming
    // turn. Stays null when the provider does not emit a finish signal.
    private ChatFinishReason? _last_finish_reason;

    public AgentLoop(IChatClientHolder holder, ToolRegistry tool_registry, ToolExecutor tool_executor, AgentOptions options, ILogger<AgentLoop> logger, CompactionService? compaction_service = null)
    {
        _holder = holder;
        _tool_registry = tool_registry;
        _tool_executor = tool_executor;
        _options = options;
        _logger = logger;
        _compaction_service = compaction_service;
        // One breaker covers the whole conversation. It is reset at the start of each RunAsync and
        // on history load or clear, so a failure streak never carries over from one user prompt to
        // the next.
        _circuit_breaker = new CircuitBreaker(options.MaxConsecutiveErrors);
        CurrentPermissionMode = options.InitialPermissionMode;

        // Reconcile: trust the holder over the initial options.Model when they disagree.
        if (_holder.CurrentModel is { } current)
        {
            // This mutates the shared options instance, so any other holder of the same
            // AgentOptions sees the reconciled model too.
            _options.Model = current;
            // The model's own window wins over the configured one, as on a switch below.
            _options.ContextWindowTokens = ModelInfoResolver.Resolve(current, _holder.CurrentModelInfo).ContextWindowTokens ?? _options.ContextWindowTokens;
        }

        // Seeded from options. It is replaced only when the holder raises Changed, and only if the
        // resolver returns a window.
        _active_context_window = _options.ContextWindowTokens;

        _holder.Changed += OnHolderChanged;
    }

    private void OnHolderChanged(IChatClient? _, string? model_id)
    {
        _options.Model = model_id;
        // When the resolver has no window for the new model, the previous window is kept instead
        // of falling to zero. A zero window would make the compaction threshold zero and force
        // compaction on every turn.
        _options.ContextWindowTokens = ModelInfoResolver.Resolve(model_id, _holder.CurrentModelInfo).ContextWindowTokens ?? _active_context_window;
        _active_context_window = _options.ContextWindowTokens;
        // The system message itself is rewritten lazily at the next turn start, not from this
        // handler. The handler can run on another thread while a turn is using _messages.
        _system_prompt_dirty = true;
        // Deliberately not resetting the circuit breaker: a failure streak shouldn't be
        // silently forgiven by swapping models.
    }

    public void Dispose() => _holder.Changed -= OnHolderChanged;

    /// <summary>
    /// Convenience ctor that takes a bare IChatClient and wraps it in a private holder.
    /// </summary>
    public AgentLoop(IChatClient chat_client, ToolRegistry tool_registry, ToolExecutor tool_executor, AgentOptions options, ILogger<AgentLoop> logger, CompactionService? compaction_service = null)
        : this(new ChatClientHolder(chat_client, options.Model), tool_registry, tool_executor, options, logger, compaction_service)
    {
    }

    /// <summary>
    /// Swap the current chat client and model identifier. Next turn uses the new client.
    /// Circuit breaker and conversation history are preserved so context survives the switch.
    /// </summary>
    public void SetChatClient(IChatClient chat_client, string model_id)
    {
        _holder.Set(chat_client, model_id);
    }

    /// <summary>
    /// Volatile read because other threads, such as a UI, poll this while the loop runs.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _running_depth) > 0;

    public void SetThinkingBudget(int budget_tokens)
    {
        _options.ThinkingBudgetTokens = budget_tokens;
    }

    /// <summary>
    /// ChatOptions has no token budget for thinking: Microsoft.Extensions.AI and the Anthropic client
    /// take an effort (Anthropic derives its budget_tokens from it), so the budget maps to the effort
    /// of the thought level it covers (4K low, 16K medium, above that high). Null, sending no
    /// thinking setting, when the budget is 0.
    /// </summary>
    private ReasoningOptions? ThinkingReasoning() => _options.ThinkingBudgetTokens switch
    {
        <= 0 => null,
        <= 4096 => new ReasoningOptions { Effort = ReasoningEffort.Low },
        <= 16384 => new ReasoningOptions { Effort = ReasoningEffort.Medium },
        _ => new ReasoningOptions { Effort = ReasoningEffort.High },
    };

    public event Action<string>? OnStreamingText;
    public event Action<string>? OnStreamingThought;
    public event Action<string, string, string>? OnToolCallStart;  // call_id, tool_name, input_summary
    public event Action<string>? OnToolCallExecuting;              // call_id — fires after permission decision
    public event Action<string, string, ToolResult>? OnToolCallComplete;
    public event Action<string>? OnAgentMessage;
    public event Action? OnTurnComplete;

    public PermissionMode CurrentPermissionMode { get; set; }

    /// <summary>
    /// Plan mode restricts mutating tools. Passed to the tool registry when building the
    /// tool definitions for each function-calling turn.
    /// </summary>
    public bool IsPlanMode { get; set; }

    /// <summary>
    /// This is a live view with no lock. Callers on other threads should use GetMessagesSnapshot
    /// instead.
    /// </summary>
    public IReadOnlyList<ChatMessage> Messages => _messages;

    /// <summary>
    /// Thread-safe snapshot of current messages. Use this when calling from another thread
    /// to avoid racing with the agent loop modifying the list during iteration.
    /// </summary>
    public IReadOnlyList<ChatMessage> GetMessagesSnapshot()
    {
        lock (_messages)
            return _messages.ToArray();
    }

    public void ClearMessages()
    {
        lock (_messages)
            _messages.Clear();
        // The breaker is reset outside the lock, because its state is not guarded by _messages.
        _circuit_breaker.Reset();
    }

    public void LoadMessages(IReadOnlyList<ChatMessage> messages)
    {
        lock (_messages)
        {
            _messages.Clear();
            _messages.AddRange(messages);
        }
        _circuit_breaker.Reset();
    }

    private void EnsureSystemPrompt()
    {
        // With no system prompt configured, the history is left without a system message, and a
        // dirty flag stays set until one is configured.
        if (string.IsNullOrEmpty(_options.SystemPrompt))
            return;

        lock (_messages)
        {
            // If the holder fired Changed since the last prompt injection, replace the
            // whole system message in place so the LLM sees the new model's context window
            // and knowledge cutoff. Only rewrite when we already have a system message at
            // position 0; otherwise fall through to the insert path below.
            if (_system_prompt_dirty && _messages.Count > 0 && _messages[0].Role == ChatRole.System)
            {
                _messages[0] = new ChatMessage(ChatRole.System, _options.SystemPrompt);
                _system_prompt_dirty = false;
                return;
            }

            if (_messages.Count > 0 && _messages[0].Role == ChatRole.System)
                return;

            _messages.Insert(0, new ChatMessage(ChatRole.System, _options.SystemPrompt));
        }
    }

    /// <summary>
    /// Runs the agent loop with the prompt appended as a new user message.
    /// </summary>
    public Task<AgentStopReason> RunAsync(string user_prompt, IToolContext context, CancellationToken cancellation_token)
    {
        return RunAsync(new ChatMessage(ChatRole.User, user_prompt), context, cancellation_token);
    }

    public async Task<AgentStopReason> RunAsync(ChatMessage user_message, IToolContext context, CancellationToken cancellation_token)
    {
        // Throws before the depth counter is raised, so a pre-cancelled call never shows as
        // running.
        cancellation_token.ThrowIfCancellationRequested();

        // Returns without touching history, so the user message is not recorded when no client is
        // configured. OnTurnComplete is still raised so UIs leave their busy state.
        if (_holder.Current is null)
        {
            // Surface the gap explicitly rather than silently ending the turn.
            RaiseEvent(() => OnAgentMessage?.Invoke("No model configured. Run /model to choose one."));
            RaiseEvent(() => OnTurnComplete?.Invoke());
            return AgentStopReason.NoModelConfigured;
        }

        Interlocked.Increment(ref _running_depth);
        try
        {
            EnsureSystemPrompt();

            lock (_messages)
                _messages.Add(user_message);
            // Each user prompt starts with a clean failure streak.
            _circuit_breaker.Reset();

            var turn_count = 0;

            _logger.LogDebug("Starting agent turn in {Dir} with model {Model} (mode={Mode}, messages={Count})",
                _options.WorkingDirectory, _options.Model, _options.ToolInvocationMode, _messages.Count);

            // Each iteration is one model request. MaxTurns counts requests per user prompt, not
            // tool calls, so a turn that runs five tools still uses one.
            while (!cancellation_token.IsCancellationRequested && turn_count < _options.MaxTurns)
            {
                turn_count++;

                // Compact context if needed before calling the model
                await TryCompactAsync(cancellation_token);

                bool should_continue;
                if (_options.ToolInvocationMode == ToolInvocationMode.Xml)
                {
                    should_continue = await RunXmlTurnAsync(context, cancellation_token);
                }
                else
                {
                    should_continue = await RunFunctionCallingTurnAsync(context, cancellation_token);
                }

                if (!should_continue)
                    break;

                // This is checked again here as well as inside the turns, because param-error
                // results in the function-calling path can open the breaker while the turn returns
                // early.
                if (_circuit_breaker.IsOpen)
                    break;
            }

            if (_circuit_breaker.IsOpen)
            {
                RaiseEvent(() => OnAgentMessage?.Invoke("Circuit breaker open — too many consecutive errors. Stopping."));
            }

            RaiseEvent(() => OnTurnComplete?.Invoke());
            return DeriveStopReason(turn_count);
        }
        finally
        {
            Interlocked.Decrement(ref _running_depth);
        }
    }

    /// <summary>
    /// Maps the terminal state of a turn to a named reason. A budget exhaustion (circuit breaker
    /// or MaxTurns) always takes precedence over a model-finish signal.
    /// </summary>
    private AgentStopReason DeriveStopReason(int turn_count)
    {
        // Reaching MaxTurns is judged by the count alone. A run whose last allowed turn ended
        // normally still reports MaxTurnRequests. Cancellation also falls through to the
        // finish-reason checks.
        if (_circuit_breaker.IsOpen || turn_count >= _options.MaxTurns)
            return AgentStopReason.MaxTurnRequests;

        // Finish reason comes only from the last streamed turn, because each turn clears it before
        // streaming.
        if (_last_finish_reason == ChatFinishReason.Length)
            return AgentStopReason.MaxTokens;

        if (_last_finish_reason == ChatFinishReason.ContentFilter)
            return AgentStopReason.Refusal;

        // Everything else, including a missing finish signal, maps to a normal finish.
        return AgentStopReason.EndTurn;
    }

    /// <summary>
    /// Runs the loop for a text prompt and returns the final assistant text.
    /// </summary>
    public Task<string> RunToCompletionAsync(string prompt, IToolContext context, CancellationToken cancellation_token)
    {
        return RunToCompletionAsync(new ChatMessage(ChatRole.User, prompt), context, cancellation_token);
    }

    /// <summary>
    /// Variant that accepts a fully-formed <see cref="ChatMessage"/>, preserving multi-part
    /// content (text + images + audio + files). Returns the final assistant text.
    /// </summary>
    public async Task<string> RunToCompletionAsync(ChatMessage user_message, IToolContext context, CancellationToken cancellation_token)
    {
        await RunAsync(user_message, context, cancellation_token);

        // Walk back to the most recent assistant message and join its text parts.
        for (var i = _messages.Count - 1; i >= 0; i--)
        {
            var msg = _messages[i];
            if (msg.Role != ChatRole.Assistant)
                continue;

            return string.Join(
                "",
                msg.Contents.OfType<TextContent>().Where(t => t.Text is not null).Select(t => t.Text));
        }

        return "";
    }

    private async Task<bool> RunXmlTurnAsync(IToolContext context, CancellationToken cancellation_token)
    {
        var options = new ChatOptions
        {
            MaxOutputTokens = _options.MaxOutputTokens,
            Reasoning = ThinkingReasoning()
        };

        // The whole raw text, including the tool-call markup, is stored as the assistant message
        // so later turns see exactly what the model emitted.
        var full_response = new System.Text.StringBuilder();
        var parser = new ToolCallXmlParser();

        // Only the text outside tool-call markup reaches the UI. The parser decides what counts as
        // plain text.
        parser.OnText += (text) =>
        {
            RaiseEvent(() => OnStreamingText?.Invoke(text));
        };

        // Cleared before streaming, so a provider that never sends a finish reason cannot leak the
        // previous turn's value into DeriveStopReason.
        _last_finish_reason = null;
        try
        {
            var chat_client = _holder.Current ?? throw new NoModelConfiguredException();
            await foreach (var update in chat_client.GetStreamingResponseAsync(_messages, options, cancellation_token))
            {
                if (update.FinishReason is { } finish_reason)
                {
                    _last_finish_reason = finish_reason;
                }
                foreach (var content in update.Contents)
                {
                    if (content is TextContent text_content && text_content.Text is not null)
                    {
                        full_response.Append(text_content.Text);

                        // Feed character by character to the streaming parser
                        foreach (var c in text_content.Text)
                            parser.Feed(c);
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Streaming response failed");
            RaiseEvent(() => OnAgentMessage?.Invoke($"Streaming failed: {ex.Message}"));
            return false;
        }

        // Flush must come before GetCompletedCalls so that trailing buffered text or a call closed
        // at the very end of the stream is emitted.
        parser.Flush();

        // Add the full assistant response to message history
        lock (_messages)
            _messages.Add(new ChatMessage(ChatRole.Assistant, full_response.ToString()));

        // Partition parser output: error-sentinels get fed back as tool-result content, everything
        // else is a real call to execute.
        var calls = new List<ParsedToolCall>();
        var parse_errors = new List<ParsedToolCall>();
        foreach (var call in parser.GetCompletedCalls())
        {
            // The parser reports malformed markup as pseudo-calls named "__error". These are
            // answered with an error result but never executed and never counted by the breaker.
            if (call.ToolName == "__error")
                parse_errors.Add(call);
            else
                calls.Add(call);
        }

        // A reply with no tool calls and no parse errors is the model's final answer, so the loop
        // stops.
        if (calls.Count == 0 && parse_errors.Count == 0)
            return false;

        var tool_results_text = new System.Text.StringBuilder();
        tool_results_text.AppendLine("[Tool Results]");

        foreach (var call in parse_errors)
        {
            var parse_error = call.Parameters.TryGetValue("error", out var e) ? e : "Malformed tool call.";
            RaiseEvent(() => OnAgentMessage?.Invoke($"Tool call parse error: {parse_error}"));
            var error_result = new ToolResult(parse_error, IsError: true, IsRecoverable: false);
            AppendToolResultXml(tool_results_text, call.Id, "__error", error_result);
        }

        if (calls.Count > 0)
        {
            var results = await ExecuteXmlBatchAsync(calls, context, cancellation_token);
            foreach (var (call, result) in results)
            {
                AppendToolResultXml(tool_results_text, call.Id, call.ToolName, result);
                UpdateCircuitBreaker(result);
            }
        }

        lock (_messages)
            _messages.Add(new ChatMessage(ChatRole.User, tool_results_text.ToString()));

        if (_circuit_breaker.IsOpen)
        {
            return false;
        }

        // Check if we should continue compacting before next turn
        await TryCompactAsync(cancellation_token);

        return true;
    }

    private async Task<IReadOnlyList<(ParsedToolCall, ToolResult)>> ExecuteXmlBatchAsync(List<ParsedToolCall> calls, IToolContext context, CancellationToken cancellation_token)
    {
        // Parallel path requires feature flag plus every call in the batch be non-mutating.
        // Any mutating call forces sequential execution of the whole batch so model-observed
        // tool ordering is preserved.
        if (_options.ParallelToolExecution && calls.Count > 1
            && calls.All(c => _tool_registry.GetTool(c.ToolName) is { } t && !t.Descriptor.IsMutating))
        {
            return await ExecuteXmlParallelAsync(calls, context, cancellation_token);
        }

        return await ExecuteXmlSequentialAsync(calls, context, cancellation_token);
    }

    private async Task<IReadOnlyList<(ParsedToolCall, ToolResult)>> ExecuteXmlSequentialAsync(List<ParsedToolCall> calls, IToolContext context, CancellationToken cancellation_token)
    {
        var results = new List<(ParsedToolCall, ToolResult)>();

        foreach (var call in calls)
        {
            // Once the breaker opens mid-batch, the remaining calls are dropped and produce no
            // result entry at all.
            if (_circuit_breaker.IsOpen)
            {
                RaiseEvent(() => OnAgentMessage?.Invoke("Circuit breaker open — too many consecutive errors. Stopping."));
                break;
            }

            var input_summary = call.Parameters.Count > 0
                ? JsonSerializer.Serialize(call.Parameters)
                : "";
            RaiseEvent(() => OnToolCallStart?.Invoke(call.Id, call.ToolName, input_summary));

            var schema = _tool_registry.GetTool(call.ToolName)?.Descriptor.InputSchema;

            JsonElement args;
            try
            {
                // XML parameters arrive as strings. The tool's schema, when known, decides which
                // ones are written as JSON booleans or numbers.
                args = ConvertParameters(call.Parameters, schema);
            }
            catch (Exception ex)
            {
                var param_error = new ToolResult($"Failed to convert tool parameters: {ex.Message}", IsError: true, IsRecoverable: false);
                RaiseEvent(() => OnToolCallComplete?.Invoke(call.Id, call.ToolName, param_error));
                UpdateCircuitBreaker(param_error);
                results.Add((call, param_error));
                continue;
            }

            var result = await _tool_executor.ExecuteAsync(call.ToolName, args, context, cancellation_token, tool_call_id: call.Id,
                on_executing: () => RaiseEvent(() => OnToolCallExecuting?.Invoke(call.Id)));
            RaiseEvent(() => OnToolCallComplete?.Invoke(call.Id, call.ToolName, result));
            results.Add((call, result));
            UpdateCircuitBreaker(result);
        }

        return results;
    }

    private async Task<IReadOnlyList<(ParsedToolCall, ToolResult)>> ExecuteXmlParallelAsync(List<ParsedToolCall> calls, IToolContext context, CancellationToken cancellation_token)
    {
        // Raise start events up front so UIs can show all calls pending.
        foreach (var call in calls)
        {
            var input_summary = call.Parameters.Count > 0
                ? JsonSerializer.Serialize(call.Parameters)
                : "";
            RaiseEvent(() => OnToolCallStart?.Invoke(call.Id, call.ToolName, input_summary));
        }

        var args_list = new List<(ParsedToolCall Call, JsonElement Args)>();
        // Index-aligned sentinel so dispatched results re-assemble in input order.
        var results = new List<(ParsedToolCall, ToolResult)>(new (ParsedToolCall, ToolResult)[calls.Count]);
        var has_result = new bool[calls.Count];

        // Dispatch safety: parallel path only runs when every call in the batch is non-mutating.
        // Caller (ExecuteXmlBatchAsync) enforces this — routing is all-or-nothing.
        for (var i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            var schema = _tool_registry.GetTool(call.ToolName)?.Descriptor.InputSchema;

            try
            {
                var args = ConvertParameters(call.Parameters, schema);
                args_list.Add((call, args));
            }
            catch (Exception ex)
            {
                var param_error = new ToolResult($"Failed to convert tool parameters: {ex.Message}", IsError: true, IsRecoverable: false);
                results[i] = (call, param_error);
                has_result[i] = true;
            }
        }

        var tasks = args_list.Select(async p =>
        {
            var result = await _tool_executor.ExecuteAsync(p.Call.ToolName, p.Args, context, cancellation_token, tool_call_id: p.Call.Id,
                on_executing: () => RaiseEvent(() => OnToolCallExecuting?.Invoke(p.Call.Id)));
            return (p.Call, result);
        });

        // There is no breaker check here. All calls in the batch run even if earlier results would
        // have opened the breaker, and the breaker is updated only after all of them complete.
        var execResults = await Task.WhenAll(tasks.ToArray());

        // Merge results into original order
        var exec_idx = 0;
        // execResults follows args_list order, which is calls order with the failed conversions
        // skipped. Walking calls and filling only slots without a result restores the original
        // positions. For example, with calls A, B and C where B failed conversion, A takes exec 0
        // and C takes exec 1.
        for (var i = 0; i < calls.Count; i++)
        {
            if (!has_result[i])
                results[i] = execResults[exec_idx++];
        }

        // Raise complete events and update circuit breaker in order.
        var ordered = new List<(ParsedToolCall, ToolResult)>();
        for (var i = 0; i < results.Count; i++)
        {
            var (call, result) = results[i];
            RaiseEvent(() => OnToolCallComplete?.Invoke(call.Id, call.ToolName, result));
            UpdateCircuitBreaker(result);
            ordered.Add((call, result));
        }

        return ordered;
    }

    private static void AppendToolResultXml(System.Text.StringBuilder buffer, string call_id, string tool_name, ToolResult result)
    {
        buffer.AppendLine("<tool_result>");
        buffer.AppendLine($"<call_id>{System.Security.SecurityElement.Escape(call_id)}</call_id>");
        buffer.AppendLine($"<tool>{System.Security.SecurityElement.Escape(tool_name)}</tool>");
        if (result.IsError)
            buffer.AppendLine("<status>error</status>");
        // Call id and tool name are escaped, but content is inserted raw, so tool output can
        // contain text that looks like XML.
        buffer.AppendLine($"<output>{result.Content}</output>");
        buffer.AppendLine("</tool_result>");
    }

    private async Task<bool> RunFunctionCallingTurnAsync(IToolContext context, CancellationToken cancellation_token)
    {
        // The tool list is rebuilt every turn so changes to plan mode or the allowed tools take
        // effect on the next request.
        var tool_definitions = _tool_registry.GetToolDefinitions(IsPlanMode, _options.AllowedToolNames);

        var options = new ChatOptions
        {
            Tools = [.. tool_definitions],
            MaxOutputTokens = _options.MaxOutputTokens,
            Reasoning = ThinkingReasoning()
        };

        // Text and call parts are collected into one assistant message in stream order. This keeps
        // each call id alongside the text that preceded it.
        var assistant_message = new ChatMessage(ChatRole.Assistant, new List<AIContent>());

        // Track parsed inputs alongside calls so we avoid redundant JSON round-trips.
        var pending_calls = new List<(FunctionCallContent Call, JsonElement Args)>();
        // Calls whose accumulated arguments failed to deserialize — must still emit a tool_result
        // for the matching call_id or the next request fails with an unmatched tool call.
        var param_errors = new List<(FunctionCallContent Call, ToolResult Error)>();
        var any_tool_calls = false;

        _last_finish_reason = null;
        try
        {
            var chat_client = _holder.Current ?? throw new NoModelConfiguredException();
            await foreach (var update in chat_client.GetStreamingResponseAsync(_messages, options, cancellation_token))
            {
                if (update.FinishReason is { } finish_reason)
                {
                    _last_finish_reason = finish_reason;
                }
                foreach (var content in update.Contents)
                {
                    if (content is TextContent text_content)
                    {
                        // Each streamed text chunk is stored as its own content item, not merged,
                        // so the message can hold many small TextContent parts.
                        assistant_message.Contents.Add(text_content);
                        RaiseEvent(() => OnStreamingText?.Invoke(text_content.Text ?? ""));
                    }
                    else if (content is FunctionCallContent call)
                    {
                        assistant_message.Contents.Add(call);
                        any_tool_calls = true;

                        JsonElement parsed_args;
                        try
                        {
                            parsed_args = ConvertArguments(call.Arguments);
                        }
                        catch (Exception ex)
                        {
                            // Model emitted malformed JSON for a tool call's arguments. We still
                            // owe a tool_result for this call_id later — record the failure and
                            // emit an error result in the tool_result batch.
                            var param_error = new ToolResult($"Failed to convert tool arguments: {ex.Message}", IsError: true, IsRecoverable: false);
                            param_errors.Add((call, param_error));
                            continue;
                        }

                        pending_calls.Add((call, parsed_args));
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Streaming response failed");
            RaiseEvent(() => OnAgentMessage?.Invoke($"Streaming failed: {ex.Message}"));
            return false;
        }

        // The assistant message is added even when it holds only calls whose arguments failed.
        // This is needed so the tool results added below have matching calls.
        lock (_messages)
            _messages.Add(assistant_message);

        if (!any_tool_calls)
            return false;

        var tool_results_message = new ChatMessage(ChatRole.Tool, new List<AIContent>());

        // Emit a matching tool_result for every call that never got executed (param failures)
        // before the execution batch.
        foreach (var (call, error) in param_errors)
        {
            RaiseEvent(() => OnToolCallStart?.Invoke(call.CallId, call.Name, SummarizeInput(call)));
            RaiseEvent(() => OnToolCallComplete?.Invoke(call.CallId, call.Name, error));
            UpdateCircuitBreaker(error);
            // Error results for unparseable arguments come first in the tool message. Their order
            // can therefore differ from the order of the calls in the assistant message.
            tool_results_message.Contents.Add(new FunctionResultContent(call.CallId, error.Content));
        }

        if (pending_calls.Count > 0)
        {
            try
            {
                // If all pending tools are non-mutating, run them concurrently via Task.WhenAll.
                if (_options.ParallelToolExecution && pending_calls.Count > 1 && pending_calls.All(p =>
                    _tool_registry.GetTool(p.Call.Name) is { } t && !t.Descriptor.IsMutating))
                {
                    await ExecuteFcParallelAsync(pending_calls, tool_results_message, context, cancellation_token);
                }
                else
                {
                    await ExecuteFcSequentialAsync(pending_calls, tool_results_message, context, cancellation_token);
                }
            }
            catch (OperationCanceledException)
            {
                AnswerUnrunCalls(pending_calls, tool_results_message, "Cancelled.");
                lock (_messages)
                    _messages.Add(tool_results_message);
                throw;
            }
        }

        // Sequential execution can stop early on an open breaker. In that case the calls not run
        // get a "Not run" result, and the loop stops because the breaker is open.
        if (tool_results_message.Contents.Count > 0)
        {
            lock (_messages)
                _messages.Add(tool_results_message);
        }

        if (_circuit_breaker.IsOpen)
            return false;

        // Always false at this point, since the same condition returned earlier.
        if (!any_tool_calls)
            return false;

        // Check if we should continue compacting before next turn
        await TryCompactAsync(cancellation_token);

        return true;
    }

    /// <summary>
    /// Gives each call of the batch that has no result yet the text as its result: a cancel or an
    /// open breaker leaves calls unrun, and a request whose history holds a tool call id without a
    /// result is refused.
    /// </summary>
    private static void AnswerUnrunCalls(List<(FunctionCallContent Call, JsonElement Args)> calls, ChatMessage tool_results_message, string text)
    {
        var answered = tool_results_message.Contents.OfType<FunctionResultContent>().Select(r => r.CallId).ToHashSet();
        foreach (var (call, _) in calls.Where(p => !answered.Contains(p.Call.CallId)))
            tool_results_message.Contents.Add(new FunctionResultContent(call.CallId, text));
    }

    private async Task ExecuteFcSequentialAsync(List<(FunctionCallContent Call, JsonElement Args)> calls, ChatMessage tool_results_message, IToolContext context, CancellationToken cancellation_token)
    {
        foreach (var (call, args) in calls)
        {
            if (_circuit_breaker.IsOpen)
            {
                RaiseEvent(() => OnAgentMessage?.Invoke("Circuit breaker open — too many consecutive errors. Stopping."));
                AnswerUnrunCalls(calls, tool_results_message, "Not run: too many consecutive errors.");
                break;
            }

            RaiseEvent(() => OnToolCallStart?.Invoke(call.CallId, call.Name, SummarizeInput(call)));

            var result = await _tool_executor.ExecuteAsync(call.Name, args, context, cancellation_token, tool_call_id: call.CallId,
                on_executing: () => RaiseEvent(() => OnToolCallExecuting?.Invoke(call.CallId)));
            RaiseEvent(() => OnToolCallComplete?.Invoke(call.CallId, call.Name, result));

            tool_results_message.Contents.Add(new FunctionResultContent(call.CallId, result.Content));
            UpdateCircuitBreaker(result);
        }
    }

    private async Task ExecuteFcParallelAsync(List<(FunctionCallContent Call, JsonElement Args)> calls, ChatMessage tool_results_message, IToolContext context, CancellationToken cancellation_token)
    {
        // Raise start events up front so consumers (UIs, logs) see all calls pending.
        foreach (var (call, _) in calls)
            RaiseEvent(() => OnToolCallStart?.Invoke(call.CallId, call.Name, SummarizeInput(call)));

        // Dispatch safety: parallel path only runs when every call in the batch is non-mutating.
        // Caller (RunFunctionCallingTurnAsync) enforces this — routing is all-or-nothing.
        var tasks = calls.Select(async p =>
        {
            var result = await _tool_executor.ExecuteAsync(p.Call.Name, p.Args, context, cancellation_token, tool_call_id: p.Call.CallId,
                on_executing: () => RaiseEvent(() => OnToolCallExecuting?.Invoke(p.Call.CallId)));
            return (p.Call, result);
        });

        var results = await Task.WhenAll(tasks.ToArray());

        // Task.WhenAll keeps input order, so results are added in call order, not completion
        // order.
        foreach (var (call, result) in results)
        {
            RaiseEvent(() => OnToolCallComplete?.Invoke(call.CallId, call.Name, result));
            tool_results_message.Contents.Add(new FunctionResultContent(call.CallId, result.Content));
            UpdateCircuitBreaker(result);
        }
    }

    private async Task TryCompactAsync(CancellationToken cancellation_token)
    {
        if (_compaction_service is null || _holder.Current is null)
            return;

        // The estimate is taken without the lock. The estimate and the compaction input read the
        // live list, which only this loop mutates during a run.
        var estimated_tokens = CompactionService.EstimateTokens(_messages);
        var effective_window = _active_context_window;
        // For example, a 200000-token window with a threshold of 0.8 compacts once the estimate
        // goes above 160000.
        var threshold = (int)(effective_window * _options.CompactionThreshold);

        if (estimated_tokens <= threshold)
            return;

        _logger.LogInformation("Token estimate {Tokens} exceeds threshold {Threshold}, compacting",
            estimated_tokens, threshold);

        RaiseEvent(() => OnAgentMessage?.Invoke($"Compacting context ({estimated_tokens} tokens, {_messages.Count} messages)..."));

        await CompactCoreAsync(estimated_tokens, cancellation_token);
    }

    /// <summary>
    /// Compacts now, whatever the estimate: the /compact command. Returns the message counts and
    /// token estimates before and after, or null when there is no compaction service or model.
    /// </summary>
    public async Task<(int MessagesBefore, int MessagesAfter, int TokensBefore, int TokensAfter)?> CompactNowAsync(CancellationToken cancellation_token)
    {
        if (_compaction_service is null || _holder.Current is null)
            return null;
        var tokens_before = CompactionService.EstimateTokens(_messages);
        var messages_before = _messages.Count;
        await CompactCoreAsync(tokens_before, cancellation_token);
        return (messages_before, _messages.Count, tokens_before, CompactionService.EstimateTokens(_messages));
    }

    private async Task CompactCoreAsync(int estimated_tokens, CancellationToken cancellation_token)
    {
        var effective_window = _active_context_window;
        var compacted = await _compaction_service!.CompactAsync(_messages, estimated_tokens, effective_window, cancellation_token);

        int before;
        int after_count;
        // The list is swapped in place rather than replaced, so the Messages property and event
        // consumers holding the reference see the compacted history.
        lock (_messages)
        {
            before = _messages.Count;
            _messages.Clear();
            _messages.AddRange(compacted);
            after_count = _messages.Count;
        }

        var after_tokens = CompactionService.EstimateTokens(compacted);
        RaiseEvent(() => OnAgentMessage?.Invoke($"Compacted: {before} → {after_count} messages, ~{after_tokens} tokens"));
    }

    private void UpdateCircuitBreaker(ToolResult result)
    {
        // Recoverable errors count as successes and reset the streak. Only unrecoverable errors
        // move the breaker toward opening.
        if (result.IsError && !result.IsRecoverable)
            _circuit_breaker.RecordFailure();
        else
            _circuit_breaker.RecordSuccess();
    }

    internal static JsonElement ConvertParameters(Dictionary<string, string> parameters, JsonElement? schema)
    {
        // Build it with a Utf8JsonWriter over a MemoryStream so that JSON-special characters in any
        // string value (including those produced by LLM-generated tool arguments) are escaped
        // correctly. Manual $"\"{key}\": \"{value}\"" concatenation corrupts backslashes and quotes.
        using var output_stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output_stream))
        {
            writer.WriteStartObject();

            // Look up declared types from schema, fall back to string for unknown params
            JsonElement properties = default;
            var has_schema = schema is { ValueKind: JsonValueKind.Object } &&
                             schema.Value.TryGetProperty("properties", out properties);

            foreach (var (key, value) in parameters)
            {
                var declared_type = "";
                if (has_schema && properties.TryGetProperty(key, out var prop) &&
                    prop.TryGetProperty("type", out var type_element))
                {
                    declared_type = type_element.GetString() ?? "";
                }

                writer.WritePropertyName(key);
                switch (declared_type)
                {
                    // If a value fails to parse as its declared type, it falls through to a string
                    // instead of failing the call. The tool then gets the raw text.
                    case "boolean" when bool.TryParse(value, out var b):
                        writer.WriteBooleanValue(b);
                        break;
                    // Integers are parsed with the current culture, while numbers below use the
                    // invariant culture.
                    case "integer" when long.TryParse(value, out var l):
                        writer.WriteNumberValue(l);
                        break;
                    case "number" when double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d):
                        writer.WriteNumberValue(d);
                        break;
                    // Arrays and objects arrive as JSON text inside the parameter element.
                    case "array" or "object" when TryParseJson(value, declared_type) is { } json:
                        json.WriteTo(writer);
                        break;
                    default:
                        writer.WriteStringValue(value);
                        break;
                }
            }

            writer.WriteEndObject();
        }

        using var doc = JsonDocument.Parse(output_stream.ToArray());
        // Clone is required because the document is disposed on return, and a RootElement left
        // uncloned would point at freed memory.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// The parsed value when the text is JSON of the declared kind ("array" or "object"), else
    /// null so the caller keeps the raw text.
    /// </summary>
    private static JsonElement? TryParseJson(string value, string declared_type)
    {
        try
        {
            using var doc = JsonDocument.Parse(value);
            var expected = declared_type == "array" ? JsonValueKind.Array : JsonValueKind.Object;
            return doc.RootElement.ValueKind == expected ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts FunctionCallContent.Arguments (IDictionary&lt;string, object?&gt;)
    /// to a JsonElement for tool execution. Uses JsonSerializer, which handles all value types.
    /// </summary>
    private static JsonElement ConvertArguments(IDictionary<string, object?>? arguments)
    {
        if (arguments is null || arguments.Count == 0)
        {
            // Null or empty arguments become an empty object, so tools always receive a JSON
            // object.
            using var empty_doc = JsonDocument.Parse("{}");
            return empty_doc.RootElement.Clone();
        }

        // Serialize followed by Parse gives a standalone JsonElement. Any serialization exception
        // is caught by the caller and turned into a param error.
        using var parsed_doc = JsonDocument.Parse(JsonSerializer.Serialize(arguments));
        return parsed_doc.RootElement.Clone();
    }

    private static string SummarizeInput(FunctionCallContent call)
    {
        if (call.Arguments is null || call.Arguments.Count == 0)
            return "";

        try
        {
            return JsonSerializer.Serialize(call.Arguments);
        }
        catch (JsonException)
        {
            return "(unable to serialize)";
        }
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed, so a faulty UI subscriber cannot abort a turn
    /// or leave tool results unrecorded.
    /// </summary>
    private void RaiseEvent(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Event handler threw an exception");
        }
    }
}
