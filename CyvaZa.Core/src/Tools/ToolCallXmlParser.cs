using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Tools;

// Incremental parser. Feed chunks of text as they arrive; it fires events as complete
// structures crystallize, letting the agent process tool calls while the model is
// still generating the next ones.
//
// Wire format (tool_call / tool_result tags are surrounded by newlines, param blocks
// are inline):
//
//   <tool_call>
//   <tool>name</tool> <path>...</path> <content><![CDATA[...]]></content>
//   </tool_call>
//
// Any text accumulating outside a tool_call block is emitted as a TextEvent.
// Multiple tool_call blocks may appear in a single feed.
public sealed class ToolCallXmlParser {
    private const string ToolCallOpen = "<tool_call>";
    private const string ToolCallClose = "</tool_call>";

    private const int OutsideBufferFlushThreshold = 256;
    private const int OutsideBufferTailKeep = 64;

    private const string CdataStart = "<![CDATA[";
    private const string CdataEnd = "]]>";

    // Non-standard wrappers models sometimes emit around tool_call blocks. Stripped from text
    // events but left untouched inside tool_call bodies (where they'd corrupt parameter content).
    private static readonly Regex StrayTagPattern = new(
        @"</?tool_call[^>]*>|</?tool_result[^>]*>",
        RegexOptions.Compiled);

    // Any <paramName> open tag, where paramName is a simple identifier. We deliberately match
    // generically (not a fixed param list) so parameters added later work without code changes.
    private static readonly Regex ParamOpenPattern = new(
        @"<([a-zA-Z_][a-zA-Z0-9_]*)>",
        RegexOptions.Compiled);

    private enum State {
        OutsideToolCall,
        InsideToolCallBlock,
    }

    private State _state = State.OutsideToolCall;
    private readonly StringBuilder _outside_buffer = new();
    private readonly StringBuilder _block_buffer = new();

    private readonly List<ParsedToolCall> _completed_calls = new();
    private readonly List<ParsedEvent> _events = new();

    private int _call_counter;

    public event Action<string>? OnText;
    public event Action<ParsedToolCall>? OnToolCall;

    // Feed a chunk of text. May be called arbitrarily many times; state persists.
    public void Feed(string chunk) {
        for (int i = 0; i < chunk.Length; i++) {
            Feed(chunk[i]);
        }
    }

    public void Feed(char c) {
        switch (_state) {
            case State.OutsideToolCall:   FeedOutside(c); break;
            case State.InsideToolCallBlock: FeedInsideBlock(c); break;
        }
    }

    private void FeedOutside(char c) {
        _outside_buffer.Append(c);
        // Checked after every char so the tag is caught the moment its last char arrives, whatever
        // the chunk boundaries.
        if (EndsWith(_outside_buffer, ToolCallOpen)) {
            int text_end = _outside_buffer.Length - ToolCallOpen.Length;
            if (text_end > 0) {
                EmitOutsideText(_outside_buffer.ToString(0, text_end));
            }
            _outside_buffer.Clear();
            // Reset rather than inherit: each block starts with an empty buffer.
            _block_buffer.Clear();
            _state = State.InsideToolCallBlock;
            return;
        }

        // Only text older than the last 64 chars is emitted, so a "<tool_call>" split across
        // chunks is never flushed half-seen. Example: at 257 chars, 193 are emitted and 64 kept.
        if (_outside_buffer.Length > OutsideBufferFlushThreshold) {
            int emit_len = _outside_buffer.Length - OutsideBufferTailKeep;
            EmitOutsideText(_outside_buffer.ToString(0, emit_len));
            _outside_buffer.Remove(0, emit_len);
        }
    }

    private void FeedInsideBlock(char c) {
        _block_buffer.Append(c);

        // The block ends at the first "</tool_call>" seen, even if it sits inside CDATA content,
        // so a parameter value can never contain that literal string.
        if (EndsWith(_block_buffer, ToolCallClose)) {
            string block_content = _block_buffer.ToString(0, _block_buffer.Length - ToolCallClose.Length);
            FinalizeToolCall(block_content);
            _block_buffer.Clear();
            _state = State.OutsideToolCall;
        }
    }

    // Emit outside-of-tool_call text, stripping any non-standard wrapper tags models
    // sometimes emit around tool_call blocks.
    private void EmitOutsideText(string text) {
        // Applied per emitted slice, so a stray tag cut in two by a threshold flush would pass
        // through unstripped; keeping a 64-char tail makes that unlikely for short tags.
        string cleaned = StrayTagPattern.Replace(text, "");
        EmitText(cleaned);
    }

    public void Flush() {
        // Returns early: in this state there is no block to report, so the rest is skipped.
        if (_state == State.OutsideToolCall && _outside_buffer.Length > 0) {
            EmitOutsideText(_outside_buffer.ToString());
            _outside_buffer.Clear();
            return;
        }

        if (_state == State.InsideToolCallBlock) {
            // Stream ended mid-block. Close the XML cleanly and surface an error call so
            // the agent can tell the LLM about the truncation on the next turn — otherwise
            // we'd just silently drop the call and the LLM would think its tool call "worked"
            // when really nothing was written.
            // Try to surface the tool name we saw before truncation (if any) so the LLM
            // has a semantic hint about what got cut off — forces it to adapt strategy.
            string toolHint = "";
            string buffer = _block_buffer.ToString();
            // Plain first-occurrence search, same rule as FinalizeToolCall, so the hint names the
            // tool the same way a completed call would.
            int nameOpen = buffer.IndexOf("<tool>", StringComparison.Ordinal);
            int nameClose = buffer.IndexOf("</tool>", StringComparison.Ordinal);
            if (nameOpen >= 0 && nameClose > nameOpen) {
                string attempted = buffer[(nameOpen + "<tool>".Length)..nameClose].Trim();
                // The count is the raw block length received after "<tool_call>", giving the model
                // a sense of how far it got.
                toolHint = $" (tool: {attempted}, {buffer.Length} chars received)";
            }
            EmitErrorCall(
                "Tool call was incomplete (stream ended before closing tag)." + toolHint);
            // State is reset after the error call so the parser can be fed again; completed calls
            // and events are kept, unlike Reset.
            _state = State.OutsideToolCall;
            _outside_buffer.Clear();
            _block_buffer.Clear();
        }
    }

    public IReadOnlyList<ParsedToolCall> GetCompletedCalls() => _completed_calls;

    /// <summary>
    /// XML mode stores the model's raw text, markup included, as the assistant message. Resumed and
    /// replayed sessions read stored contents through this so such text comes back as its text and
    /// tool calls, as function-calling turns are stored; other contents pass through.
    /// </summary>
    public static IEnumerable<AIContent> SplitContents(IEnumerable<AIContent> contents) {
        foreach (var content in contents) {
            if (content is not TextContent { Text: { } text }) {
                yield return content;
                continue;
            }
            var parser = new ToolCallXmlParser();
            parser.Feed(text);
            parser.Flush();
            foreach (var parsed in parser.GetEvents()) {
                yield return parsed is ToolCallEvent { Call: var call }
                    ? new FunctionCallContent(call.Id, call.ToolName, call.Parameters.ToDictionary(p => p.Key, p => (object?)p.Value))
                    : new TextContent(((TextEvent)parsed).Text);
            }
        }
    }

    public IReadOnlyList<ParsedEvent> GetEvents() => _events;

    public void Reset() {
        _state = State.OutsideToolCall;
        _outside_buffer.Clear();
        _block_buffer.Clear();
        _completed_calls.Clear();
        _events.Clear();
        _call_counter = 0;
    }

    // ------- internal -------
    //
    // Wire format:
    //
    //   <tool_call>
    //   <tool>name</tool>\n
    //   <path>...</path>\n
    //   <content><![CDATA[ ... raw bytes ... ]]></content>
    //   </tool_call>
    //
    // Parameters are opaque blocks of bytes delimited by element tags. <tool> names the
    // operation and its value is trimmed (whitespace inside <tool></tool> is never
    // meaningful). Every other param's value is the inner text VERBATIM, byte-for-byte,
    // except that leading/trailing whitespace is ignored ONLY when the entire value is
    // wrapped in a <![CDATA[ ... ]]> envelope — CDATA content is raw and already opaque.

    private void EmitText(string text) {
        // Empty text, e.g. a slice that held only stray tags, raises no event.
        if (text.Length == 0) {
            return;
        }
        _events.Add(new TextEvent(text));
        OnText?.Invoke(text);
    }

    private void FinalizeToolCall(string block) {
        int tool_open = block.IndexOf("<tool>", StringComparison.Ordinal);
        int tool_close = block.IndexOf("</tool>", StringComparison.Ordinal);
        // A block with no tool name still produces a call (named "__error"), so every closed block
        // yields exactly one call event.
        if (tool_open < 0 || tool_close <= tool_open) {
            EmitErrorCall("Tool call is missing required <tool> parameter.");
            return;
        }

        // Tool names never have meaningful surrounding whitespace; parameters follow </tool>.
        string tool_name = block[(tool_open + "<tool>".Length)..tool_close].Trim();
        // Anything before <tool> in the block is ignored; only text after </tool> is searched for
        // params.
        string params_section = block[(tool_close + "</tool>".Length)..];

        var parameters = ExtractParams(params_section);

        var call = new ParsedToolCall {
            Id = $"xml_{_call_counter++}",
            ToolName = tool_name,
            Parameters = parameters,
        };
        _completed_calls.Add(call);
        _events.Add(new ToolCallEvent(call));
        OnToolCall?.Invoke(call);
    }

    private Dictionary<string, string> ExtractParams(string text) {
        var result = new Dictionary<string, string>();
        int start = 0;

        while (start < text.Length) {
            var open_match = ParamOpenPattern.Match(text, start);
            if (!open_match.Success) {
                break;
            }

            string param_name = open_match.Groups[1].Value;
            int param_open_end = open_match.Index + open_match.Length;
            string close_tag = $"</{param_name}>";

            int remaining = text.Length - param_open_end;
            // An open tag at the very end of the text has no room for a value or close tag.
            if (remaining <= 0) {
                break;
            }

            // The value extends to the LAST matching closing tag (searching backward
            // from the end of the text), NOT the first one ahead, so content that itself
            // contains the same `</name>` string stays intact.
            int param_close = text.LastIndexOf(close_tag, text.Length - 1, remaining, StringComparison.Ordinal);
            if (param_close >= param_open_end) {
                string param_value = text[param_open_end..param_close];
                // A repeated param name overwrites the earlier value.
                result[param_name] = StripCdataIfWrapped(param_value);
                // Resuming after the last close tag means any param tags nested inside this value
                // are never parsed as separate params.
                start = param_close + close_tag.Length;
            } else {
                // Opening tag with no matching closing tag — skip past it and keep
                // scanning rather than swallowing the rest of the block as one value.
                start = param_open_end;
            }
        }

        return result;
    }

    private void EmitErrorCall(string message) {
        var call = new ParsedToolCall {
            Id = $"xml_{_call_counter++}",
            ToolName = "__error",
            Parameters = new Dictionary<string, string> { ["error"] = message },
        };
        _completed_calls.Add(call);
        _events.Add(new ToolCallEvent(call));
        OnToolCall?.Invoke(call);
    }

    private static bool EndsWith(StringBuilder sb, string s) {
        // Returns false while the buffer is shorter than the tag, so no tag is matched early.
        if (sb.Length < s.Length) {
            return false;
        }

        int offset = sb.Length - s.Length;
        for (int i = 0; i < s.Length; i++) {
            if (sb[offset + i] != s[i]) {
                return false;
            }
        }

        return true;
    }

    // If an element parameter value begins and ends with a matching <![CDATA[ ... ]]> pair
    // (optionally surrounded by whitespace), the envelope and the whitespace around it are
    // stripped and only the inner bytes are used, verbatim. Any other value is returned unchanged.
    private static string StripCdataIfWrapped(string value) {
        // Locate the first and last non-whitespace character.
        int first = 0;
        int last = value.Length;
        while (first < last && char.IsWhiteSpace(value[first])) {
            first++;
        }
        while (last > first && char.IsWhiteSpace(value[last - 1])) {
            last--;
        }

        // The trimmed value must start with the CDATA opener and end with its closer.
        int contentLen = last - first;
        // Too short to even hold the opener after trimming; returned as-is with its whitespace.
        if (contentLen < CdataStart.Length) {
            return value;
        }
        if (string.CompareOrdinal(value, first, CdataStart, 0, CdataStart.Length) != 0) {
            return value;
        }
        // Rejects "<![CDATA[" alone or overlapping opener/closer, e.g. "<![CDATA[]]" plus one
        // char: the closer must fit after the full opener.
        if (contentLen < CdataStart.Length + CdataEnd.Length) {
            return value;
        }
        if (string.CompareOrdinal(value, last - CdataEnd.Length, CdataEnd, 0, CdataEnd.Length) != 0) {
            return value;
        }

        // What remains between the envelope markers is the value, byte-for-byte.
        int contentStart = first + CdataStart.Length;
        int contentEnd = last - CdataEnd.Length;
        // Example: "  <![CDATA[ a ]]>\n" yields " a ": outer whitespace goes, inner whitespace
        // stays.
        return value[contentStart..contentEnd];
    }
}
