using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Agent;

/// <summary>
/// Shrinks a chat history in two tiers: long tool output older than the last 3 user turns is cut
/// first, and only if that leaves 80% or more of the window does the model summarize older turns.
/// </summary>
public sealed class CompactionService(IChatClientHolder holder, ILogger<CompactionService> logger)
{
    private readonly IChatClientHolder _holder = holder;
    private readonly ILogger<CompactionService> _logger = logger;

    /// <summary>
    /// Backward-compat constructor for tests that pre-construct an IChatClient directly.
    /// </summary>
    public CompactionService(IChatClient chat_client, ILogger<CompactionService> logger)
        : this(new ChatClientHolder(chat_client), logger) { }

    /// <summary>
    /// Compacts conversation messages when context window is getting full.
    /// Two-tier strategy:
    /// Tier 1 - Truncate old tool results (cheap, lossless for conversation flow)
    /// Tier 2 - Summarize old conversation turns via LLM call (if tier 1 insufficient)
    /// </summary>
    public async Task<List<ChatMessage>> CompactAsync(
        List<ChatMessage> messages,
        int estimated_tokens,
        int context_window,
        CancellationToken cancellation_token)
    {
        // An empty history is returned as the same list instance, not a copy.
        if (messages.Count == 0) return messages;

        _logger.LogInformation("Compaction triggered: ~{Tokens} tokens, {Count} messages, {Window} context window",
            estimated_tokens, messages.Count, context_window);

        // Tier 1: Truncate old tool results - keep last 3 user turns intact
        var truncated = TrimToolResults(messages, keep_last_turns: 3);
        var estimated_after_tier1 = EstimateTokens(truncated);

        // Example: with a 100000-token window, Tier 1 is enough only if the estimate drops below
        // 80000; Tier 2 is allowed to end as high as 85000 before it trims the kept messages.
        if (estimated_after_tier1 < context_window * 0.8)
        {
            _logger.LogInformation("Tier 1 compaction sufficient: ~{Tokens} tokens after trimming", estimated_after_tier1);
            return truncated;
        }

        // Tier 2: Summarize older messages - keep last 5 turns fully, summarize the rest
        _logger.LogInformation("Tier 1 insufficient (~{Tokens}), proceeding to Tier 2 summarization", estimated_after_tier1);
        // Tier 2 works on the Tier 1 output, so old tool results that were over 500 chars reach
        // the summarizer as truncation markers, not full text.
        return await SummarizeOlderMessages(truncated, keep_last_turns: 5, context_window, cancellation_token);
    }

    /// <summary>
    /// Tier 1: Replace old tool result contents with a brief summary.
    /// Keeps the tool call, drops the verbose result after N turns.
    /// </summary>
    private static List<ChatMessage> TrimToolResults(List<ChatMessage> messages, int keep_last_turns)
    {
        var result = new List<ChatMessage>();
        var user_turn_count = 0;
        // If fewer than keep_last_turns user messages exist, the cutoff stays at Count and nothing
        // is truncated.
        var cutoff_index = messages.Count; // default: keep everything

        // Find the cutoff - count user turns from the end
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].Role == ChatRole.User)
                user_turn_count++;
            // The cutoff lands on the third user message from the end, so that message and
            // everything after it stay verbatim.
            if (user_turn_count >= keep_last_turns)
            {
                cutoff_index = i; // messages at index >= cutoff_index are "recent"
                break;
            }
        }

        for (var i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];

            // Always keep system message
            if (msg.Role == ChatRole.System)
            {
                result.Add(msg);
                continue;
            }

            // Recent messages - keep as-is
            if (i >= cutoff_index)
            {
                result.Add(msg);
                continue;
            }

            // Old messages - truncate tool results
            if (msg.Role == ChatRole.Tool || (msg.Role == ChatRole.User && IsToolResultMessage(msg)))
            {
                var total_length = GetMessageTextLength(msg);
                // Results of 500 chars or fewer are kept whole; only longer ones are replaced.
                if (total_length > 500)
                {
                    // Replace content with length annotation, preserving tool call IDs
                    if (msg.Role == ChatRole.Tool)
                    {
                        // Each FunctionResultContent keeps its CallId so it still pairs with the
                        // assistant's tool call. Any non-result content in the message is passed
                        // through unchanged.
                        var new_tool_msg = new ChatMessage(ChatRole.Tool,
                            msg.Contents.Select(c =>
                            {
                                if (c is FunctionResultContent frc)
                                    return new FunctionResultContent(frc.CallId, $"[Truncated: {total_length} chars]");
                                return c;
                            }).ToList());
                        result.Add(new_tool_msg);
                    }
                    else
                    {
                        // A user-role tool-result message has no call IDs to preserve, so its
                        // whole content becomes a single text marker.
                        result.Add(new ChatMessage(ChatRole.User,
                            $"[Tool results truncated: {total_length} chars]"));
                    }
                    continue;
                }
            }

            result.Add(msg);
        }

        return result;
    }

    /// <summary>
    /// Tier 2: Summarize older conversation via LLM call.
    /// Keeps last 5 turns verbatim, summarizes the rest.
    /// If a prior compaction summary exists, feeds it + new messages to the LLM.
    /// </summary>
    private async Task<List<ChatMessage>> SummarizeOlderMessages(
        List<ChatMessage> messages,
        int keep_last_turns,
        int context_window,
        CancellationToken cancellation_token)
    {
        var system_message = messages.FirstOrDefault(m => m.Role == ChatRole.System);
        var system_offset = system_message != null ? 1 : 0;

        // Walk backwards to find boundary: keep last N user turns
        var user_turn_count = 0;
        var keep_boundary = system_offset;
        // The scan stops at system_offset, which assumes any system message sits at index 0,
        // because GetRange below skips exactly one leading message.
        for (var i = messages.Count - 1; i >= system_offset; i--)
        {
            if (messages[i].Role == ChatRole.User)
                user_turn_count++;
            if (user_turn_count >= keep_last_turns)
            {
                keep_boundary = i;
                break;
            }
        }

        // If the boundary is at most one message past the system message, there is at most one
        // message to summarize, so the list is returned unchanged.
        if (keep_boundary <= system_offset + 1) return messages; // Nothing to summarize

        var to_summarize = messages.GetRange(system_offset, keep_boundary - system_offset);
        var to_keep = messages.GetRange(keep_boundary, messages.Count - keep_boundary);

        // Extract prior compaction summary and new messages to incorporate
        var conversation_text = BuildConversationText(to_summarize);
        // The prior summary is read separately because BuildConversationText skips compaction
        // messages, which avoids summarizing the old summary twice.
        var existing_summary = ExtractExistingSummary(to_summarize);

        try
        {
            string summary_prompt;
            if (existing_summary != null)
            {
                // Incremental compaction: merge prior summary with new messages
                summary_prompt = "You have a previous conversation summary and new messages to incorporate.\n" +
                    "Create an updated, concise summary that captures all important context.\n" +
                    "Focus on: files read/modified, tasks completed, decisions made, current work state.\n" +
                    "Keep it under 500 words.\n\n" +
                    $"Previous summary:\n{existing_summary}\n\n" +
                    $"New messages to incorporate:\n{conversation_text}";
            }
            else
            {
                summary_prompt = "Summarize this conversation concisely. Focus on:\n" +
                    "1. What files were read or modified\n" +
                    "2. What tasks were completed\n" +
                    "3. What decisions were made\n" +
                    "4. What the current state of work is\n" +
                    "Keep it under 500 words.\n\n" +
                    $"Conversation:\n{conversation_text}";
            }

            // Throwing here lands in the catch below, so a missing model leads to the emergency
            // truncation path instead of reaching the caller.
            var response = await (_holder.Current ?? throw new NoModelConfiguredException())
                .GetResponseAsync(
                    [new ChatMessage(ChatRole.User, summary_prompt)],
                    cancellationToken: cancellation_token);

            var summary_text = string.IsNullOrWhiteSpace(response.Text)
                ? "(summary unavailable)"
                : response.Text;

            var compacted = new List<ChatMessage>();

            // System message first
            if (system_message != null) compacted.Add(system_message);

            // The summary goes in as a user message, followed by a fixed assistant reply, so the
            // role order stays user then assistant before the kept turns. Its prefix is what
            // IsCompactionSummary and ExtractExistingSummary look for on the next compaction.
            compacted.Add(new ChatMessage(ChatRole.User,
                $"[Conversation compacted. Summary of prior conversation:]\n\n{summary_text}"));
            compacted.Add(new ChatMessage(ChatRole.Assistant,
                "Understood. I have the context from the prior conversation and will continue from where we left off."));

            compacted.AddRange(to_keep);

            // Validate the compacted result is actually smaller
            var compacted_tokens = EstimateTokens(compacted);
            // The kept messages start after the header: system (if any) + summary + ack.
            var header_count = compacted.Count - to_keep.Count;
            if (compacted_tokens > context_window * 0.85 && compacted.Count > header_count)
            {
                _logger.LogWarning(
                    "Compacted messages still large (~{Tokens} tokens), trimming kept messages",
                    compacted_tokens);
                // Further reduce: drop the older half of the kept messages
                var min_kept = Math.Max(1, to_keep.Count / 2);
                // Example: 10 kept messages give min_kept 5, so the 5 oldest kept messages are
                // removed.
                compacted.RemoveRange(header_count, Math.Min(min_kept, to_keep.Count));
                // A tool result left first would answer a call that was just removed, which
                // providers refuse, so it goes too.
                while (compacted.Count > header_count && compacted[header_count].Role == ChatRole.Tool)
                    compacted.RemoveAt(header_count);
            }

            _logger.LogInformation("Tier 2 compaction complete: {Before} -> {After} messages",
                messages.Count, compacted.Count);

            return compacted;
        }
        catch (Exception ex) when (!cancellation_token.IsCancellationRequested)
        {
            // A cancelled compaction reaches the caller; only a failed summary falls back here.
            _logger.LogWarning(ex, "Summarization failed, falling back to truncation");

            // Fallback: just drop old messages without summary
            var emergency = new List<ChatMessage>();
            if (system_message != null) emergency.Add(system_message);
            // The "[Context compacted." prefix makes IsCompactionSummary skip this note later, but
            // ExtractExistingSummary finds no "]\n\n" in it, so it is never treated as a prior
            // summary.
            emergency.Add(new ChatMessage(ChatRole.User,
                "[Context compacted. Earlier conversation was truncated to fit context window.]"));
            emergency.AddRange(to_keep);
            return emergency;
        }
    }

    private static string BuildConversationText(List<ChatMessage> messages)
    {
        var lines = new List<string>();
        foreach (var msg in messages)
        {
            if (IsCompactionSummary(msg)) continue;
            var role = msg.Role.Value;
            // Only text parts are used. Messages with no text fall back to naming the tool call or
            // showing the first 100 chars of the tool result.
            var text = string.Join("", msg.Contents.OfType<TextContent>().Where(t => t.Text != null).Select(t => t.Text));
            if (string.IsNullOrEmpty(text))
            {
                // Tool call or result, just note it
                text = string.Join(", ", msg.Contents.Select(c =>
                    c is FunctionCallContent fcc ? $"[Tool call: {fcc.Name}]" :
                    c is FunctionResultContent frc ? $"[Tool result: {Truncate(frc.Result?.ToString(), 100)}]" : c.ToString() ?? ""));
            }
            // Each message is capped at 2000 chars so a single huge turn cannot fill the summary
            // prompt.
            if (text.Length > 2000) text = text[..2000] + "...";
            lines.Add($"{role}: {text}");
        }
        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// Extracts the summary text from a prior compaction message, if present.
    /// Returns null if no prior summary exists or it's not in the summary message.
    /// </summary>
    private static string? ExtractExistingSummary(List<ChatMessage> messages)
    {
        // Returns the first summary found; the search stops at the first message that has the
        // marker.
        foreach (var msg in messages)
        {
            if (!IsCompactionSummary(msg)) continue;
            var text = string.Join("", msg.Contents.OfType<TextContent>().Select(t => t.Text));
            // Strip the prefix "[Conversation compacted. Summary of prior conversation:]\n\n"
            var marker_end = text.IndexOf("]\n\n", StringComparison.Ordinal);
            if (marker_end >= 0)
                return text[(marker_end + 3)..];
        }
        return null;
    }

    private static bool IsCompactionSummary(ChatMessage msg)
    {
        if (msg.Role != ChatRole.User) return false;
        var content = string.Join("", msg.Contents.OfType<TextContent>().Select(t => t.Text));
        return content.StartsWith("[Conversation compacted.") || content.StartsWith("[Context compacted.");
    }

    private static bool IsToolResultMessage(ChatMessage msg)
    {
        var content = string.Join("", msg.Contents.OfType<TextContent>().Select(t => t.Text));
        return content.StartsWith("[Tool Results]") || content.Contains("<tool_result>");
    }

    private static int CountUserTurns(List<ChatMessage> messages, int from_index)
    {
        var count = 0;
        for (var i = from_index; i < messages.Count; i++)
        {
            if (messages[i].Role == ChatRole.User) count++;
        }
        return count;
    }

    private static int GetMessageTextLength(ChatMessage msg)
    {
        return msg.Contents.Sum(c => c switch
        {
            TextContent tc => tc.Text?.Length ?? 0,
            FunctionResultContent frc => frc.Result?.ToString()?.Length ?? 0,
            _ => 0
        });
    }

    private static string Truncate(string? text, int max_length)
    {
        if (text == null) return "";
        return text.Length > max_length ? text[..max_length] + "..." : text;
    }

    /// <summary>
    /// Estimates token count using char/3.5 heuristic.
    /// Just for triggering compaction, not billing.
    /// </summary>
    public static int EstimateTokens(IReadOnlyList<ChatMessage> messages)
    {
        // Example: 7000 counted characters give 7000 / 3.5 = 2000 tokens. Content types other than
        // text, function call and function result count as zero.
        return (int)(messages.Sum(m => m.Contents.Sum(c => c switch
        {
            TextContent tc => tc.Text?.Length ?? 0,
            FunctionCallContent fcc => (fcc.Name?.Length ?? 0) + (fcc.Arguments?.Sum(a => a.Value?.ToString()?.Length ?? 0) ?? 0),
            FunctionResultContent frc => frc.Result?.ToString()?.Length ?? 0,
            _ => 0
        })) / 3.5);
    }
}
