using Microsoft.Extensions.AI;

namespace CyvaZa.Voice;

public static class MessageTextExtractor
{
    /// <summary>
    /// Joins the text parts of the most recent assistant message, ignoring tool calls; null when
    /// there is none or it holds no text, so callers speak nothing rather than an older answer.
    /// </summary>
    public static string? ExtractLastAssistantText(IReadOnlyList<ChatMessage> messages)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].Role != ChatRole.Assistant)
                continue;

            // ChatMessage.Text joins the TextContent parts with no separator.
            var text = messages[i].Text;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        return null;
    }
}
