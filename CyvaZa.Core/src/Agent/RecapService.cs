using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Agent;

/// <summary>
/// Generates concise recap summaries of conversation state.
/// </summary>
public sealed class RecapService(IChatClientHolder holder, ILogger<RecapService> logger)
{
    /// <summary>
    /// Backward-compat constructor for tests / callers that pre-construct an IChatClient.
    /// </summary>
    public RecapService(IChatClient chat_client, ILogger<RecapService> logger)
        : this(new ChatClientHolder(chat_client), logger) { }
    /// <summary>
    /// Recaps are best effort; a model call that hangs is abandoned after 15 seconds and yields
    /// null.
    /// </summary>
    private static readonly TimeSpan RecapTimeout = TimeSpan.FromSeconds(15);
    private const int MaxTailMessages = 6;

    private const string RecapPrompt =
        "Summarize this conversation in a single line of at most 120 characters. " +
        "Focus on what the user asked and what was accomplished. " +
        "Do not use quotes or markdown. Return only the summary line.";

    public async Task<string?> GenerateAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellation_token)
    {
        if (messages.Count == 0)
            return null;

        try
        {
            var recap_messages = BuildRecapMessages(messages);

            // The linked source cancels on either the caller's token or the timeout, and both
            // cases are handled by the OperationCanceledException catch.
            using var recap_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token);
            recap_cts.CancelAfter(RecapTimeout);

            var result = await (holder.Current ?? throw new NoModelConfiguredException())
                .GetResponseAsync(recap_messages, cancellationToken: recap_cts.Token);

            var recap = result.Text?.Trim();
            if (string.IsNullOrWhiteSpace(recap))
                return null;

            // Truncate to 120 chars
            if (recap.Length > 120)
                recap = recap[..117] + "...";

            return recap;
        }
        catch (OperationCanceledException)
        {
            // Timed out or caller cancelled - return null silently (fallback behavior)
            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Recap generation failed");
            return null;
        }
    }

    /// <summary>
    /// Builds a single user message holding the recap directive,
    /// followed by the last N messages from the conversation.
    /// </summary>
    private static List<ChatMessage> BuildRecapMessages(IReadOnlyList<ChatMessage> messages)
    {
        // Take the tail of the conversation
        var tail_start = Math.Max(0, messages.Count - MaxTailMessages);

        // A system message is skipped only when the whole conversation fits in the tail; in longer
        // histories it is already outside the last 6.
        if (tail_start == 0 && messages.Count > 0 && messages[0].Role == ChatRole.System)
            tail_start = 1; // skip system message in tail, we'll prepend our own

        var conversation_text = new StringBuilder();
        for (var i = tail_start; i < messages.Count; i++)
        {
            var msg = messages[i];
            var role = msg.Role.Value;
            var text = string.Join("", msg.Contents.OfType<TextContent>()
                .Where(t => t.Text != null)
                .Select(t => t.Text));

            // Truncate individual messages for the recap
            if (text.Length > 500)
                text = text[..500] + "...";

            // Messages with no text, such as tool calls and results, leave no line in the recap
            // input.
            if (!string.IsNullOrEmpty(text))
                conversation_text.AppendLine($"{role}: {text}");
        }

        // Build minimal message list with recap instruction
        return
        [
            new ChatMessage(ChatRole.User, $"{RecapPrompt}\n\n{conversation_text}")
        ];
    }
}
