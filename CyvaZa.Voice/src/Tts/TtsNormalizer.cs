/*
 * Rewrites assistant text into speakable text by sending it to a chat model. Each call creates a
 * client from the factory for the configured model id, sends a system prompt with the text as the
 * user message, and returns the trimmed reply. NormalizeForAutoAsync lets the model decide how
 * much to say and returns null for blank input or a blank reply, which TtsEngine treats as nothing
 * to speak. NormalizeForManualAsync always returns text: a fixed message for blank input, or the
 * original text when the reply is blank.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaZa.Core.Providers;
using Microsoft.Extensions.AI;

namespace CyvaZa.Voice.Tts;

/// <summary>
/// LLM-driven normalizer: transforms AI text into spoken English.
/// Mode 1 (Auto): agent decides NARRATE/SUMMARIZE/NOTIFY.
/// Mode 2 (Manual): faithful reading with code-block simplification.
/// </summary>
internal sealed class TtsNormalizer
{
    /// <summary>
    /// The model picks the mode itself and is told to leave out its label, so the reply is used as
    /// spoken text with no parsing.
    /// </summary>
    private const string AutoSystemPrompt = """
        You transform AI coding assistant responses into spoken text. Classify each response
        into one of three modes, then produce output accordingly.

        MODES:
        - NARRATE: For simple Q&A, explanations, and short answers. Convert the response
          into natural spoken English. Split camelCase/PascalCase identifiers into words
          (parseConfig → "parse config"). Convert file paths to just the filename
          (src/utils/helpers.ts → "helpers dot ts"). Expand acronyms if ambiguous.
          Do NOT read code blocks verbatim.

        - SUMMARIZE: For code-heavy responses (multiple code blocks, diffs, file edits).
          Provide a 1-3 sentence summary of what was done. End with "check your screen
          for the details." Do NOT read code.

        - NOTIFY: For confirmations and status updates ("Done", "File saved", "Tests pass").
          Output one short sentence.

        RULES:
        1. Never read code blocks, diffs, or file contents verbatim.
        2. Expand error codes: ECONNREFUSED → "connection refused", ENOENT → "file not found".
        3. Numbers: read naturally ("v3.2.1" → "version 3 2 1").
        4. URLs: just the domain ("github dot com").
        5. Return ONLY the text to be spoken. No mode labels, no quotes, no explanation.
        """;

    /// <summary>
    /// There is no mode choice here: the whole response is read, with code blocks reduced to a
    /// spoken placeholder.
    /// </summary>
    private const string ManualSystemPrompt = """
        You transform AI coding assistant responses into spoken text for text-to-speech.
        Read the response faithfully as natural spoken English.

        RULES:
        1. Skip code blocks entirely — say "code block" or "code block with [language]" instead.
        2. Split camelCase/PascalCase: parseConfig → "parse config", HttpClient → "H T T P client".
        3. File paths: say just the filename portion ("helpers dot ts").
        4. Expand error codes: ECONNREFUSED → "connection refused".
        5. Read bullet points and numbered lists naturally.
        6. URLs: just the domain.
        7. Return ONLY the text to be spoken. No quotes, no explanation.
        """;

    private IChatClientFactory _client_factory;
    private string _model_id;

    public TtsNormalizer(IChatClientFactory client_factory, string model_id)
    {
        _client_factory = client_factory;
        _model_id = model_id;
    }

    /// <summary>
    /// Mode 1 (Auto): normalizes for autonomous TTS playback.
    /// </summary>
    internal async Task<string?> NormalizeForAutoAsync(string assistant_text, CancellationToken ct)
    {
        // Blank input returns null without calling the model.
        if (string.IsNullOrWhiteSpace(assistant_text))
        {
            return null;
        }

        var client = _client_factory.Create(_model_id);
        var messages = new List<ChatMessage>(2)
        {
            new(ChatRole.System, AutoSystemPrompt),
            new(ChatRole.User, assistant_text),
        };
        // Caps each reply at 4096 output tokens.
        var options = new ChatOptions { MaxOutputTokens = 4096 };

        // ct is passed on, so a cancelled reading also cancels the model request.
        var response = await client.GetResponseAsync(messages, options, ct);
        var result = response.Text ?? string.Empty;
        // A blank reply becomes null, so auto-read stays silent rather than reading the raw
        // response.
        return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
    }

    /// <summary>
    /// Mode 2 (Manual): faithful reading with code-block simplification.
    /// </summary>
    internal async Task<string> NormalizeForManualAsync(string assistant_text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(assistant_text))
        {
            // Manual reading always has something to say, even for empty input.
            return "No response to read.";
        }

        var client = _client_factory.Create(_model_id);
        var messages = new List<ChatMessage>(2)
        {
            new(ChatRole.System, ManualSystemPrompt),
            new(ChatRole.User, assistant_text),
        };
        var options = new ChatOptions { MaxOutputTokens = 4096 };

        var response = await client.GetResponseAsync(messages, options, ct);
        var result = response.Text ?? string.Empty;
        // A blank reply falls back to the unmodified text, so the user still hears the response,
        // code blocks included.
        return string.IsNullOrWhiteSpace(result) ? assistant_text : result.Trim();
    }
}
