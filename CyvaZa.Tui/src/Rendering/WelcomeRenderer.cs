using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CyvaZa.Core.Session;
using CyvaZa.Core.Tools;
using Microsoft.Extensions.AI;
using Spectre.Console;

namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Renders welcome banner, session lists, session history, and cleared divider.
/// </summary>
internal sealed class WelcomeRenderer
{
    /// <summary>
    /// Leading glyph of each restored assistant line and tool-call subject line; later lines of the
    /// same message use a dim bar instead.
    /// </summary>
    private const string AssistantGlyph = "●";
    private const string UserGlyph = "❯";
    private readonly IScrollbackSink _sink;
    /// <summary>
    /// Holds the sessions listed under the banner, in display order, so a digit key 1-9 can resolve
    /// to the same record that was printed next to it.
    /// </summary>
    private IReadOnlyList<SessionRecord> _displayed_sessions = Array.Empty<SessionRecord>();

    public WelcomeRenderer(IScrollbackSink sink)
    {
        _sink = sink;
    }

    /// <summary>
    /// Index 0 is the session shown as "1"; empty until WriteWelcome runs or after
    /// ClearDisplayedSessions.
    /// </summary>
    public IReadOnlyList<SessionRecord> DisplayedSessions => _displayed_sessions;

    public void ClearDisplayedSessions()
    {
        _displayed_sessions = Array.Empty<SessionRecord>();
    }

    /// <summary>
    /// Writes the startup banner: a bordered panel with the agent's glyph,
    /// name, model, and working directory on the left, framed right-hand
    /// tips, and — when prior sessions exist — a Recent sessions list
    /// summarizing what the user was last working on. The banner is
    /// appended to the scroll-back, so it persists at the top of the screen
    /// and later content scrolls past it.
    /// </summary>
    public void WriteWelcome(string model, string mode, string working_directory,
        IReadOnlyList<SessionRecord> recent_sessions, string current_session_id)
    {
        // Batching keeps the whole banner together in scroll-back rather than letting other output
        // interleave between its rows.
        using var _ = _sink.BeginBatch();
        _sink.WriteLine();

        var border_color = ThemeColors.Markup.Accent;
        var primary = ThemeColors.Markup.Heading;
        var secondary = ThemeColors.Markup.Text;
        var dim_color = ThemeColors.Markup.Dim;

        var provider = "";
        var model_name = model;
        // Splits at the first slash only, so "a/b/c" yields provider "a" and model "b/c". Without
        // a slash the provider stays empty and the line starts with " · ".
        if (model.Contains('/'))
        {
            var slash = model.IndexOf('/');
            provider = model.Substring(0, slash);
            model_name = model.Substring(slash + 1);
        }

        var display_cwd = working_directory;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only home itself or a folder below it is shortened, not a sibling such as "/home/user2"
        // of home "/home/user".
        if (!string.IsNullOrEmpty(home) && (display_cwd == home || display_cwd.StartsWith(home + Path.DirectorySeparatorChar)))
        {
            display_cwd = "~" + display_cwd.Substring(home.Length);
        }

        // ── Panel geometry ─────────────────────────────────────────────
        // The banner spans the terminal width minus two cells, with a
        // minimum width of 40.
        var term_width = MarkupMeasure.TerminalWidth();
        // Example: an 80-column terminal gives panel 78 and inner 74; narrower terminals still get
        // 40, so the banner may wrap.
        var panel = Math.Max(term_width - 2, 40);
        var inner = panel - 4;

        // ── Left column lines (visible width tracked separately) ──
        var left = new List<string>
        {
            "",
            $"[{primary}]        ●[/]                 ",
            $"[{primary}]       •[/]   [bold {primary}]cyvaza[/]",
            $"[{primary}]      ·[/]                   ",
            "",
            $"[{secondary}]{MarkupEscape.For(provider)} · {MarkupEscape.For(model_name)}[/]",
            $"[{dim_color}]{MarkupEscape.For(display_cwd)}[/]",
            ""
        };
        var left_width = 0;
        foreach (var line in left)
        {
            left_width = Math.Max(left_width, MarkupMeasure.VisibleLength(line));
        }
        // One extra cell beyond the widest left line; rows are centred inside this width.
        left_width += 1;

        // The 9 cells are the fixed padding and borders in each row: four spaces each side of the
        // left column plus the separator space before the right one.
        var right_column_width = inner - left_width - 9;
        // Three shortcut columns share the right side, but each is at least 17 wide, so on narrow
        // terminals the table can overflow right_column_width.
        var key_cell_width = Math.Max(17, (right_column_width - 4) / 3);

        // Keyboard-shortcut table. Two columns of three rows each in the
        // general section, plus a third column without its own header for
        // the voice keys so they read as belonging to the same panel. The
        // trailing "voice (STT)" / "speak (TTS)" entries are also the first
        // chance the user has to discover ^Y / ^S — placing them in the
        // table beats burying them in a keyboard-reference doc.
        var voice_color = ThemeColors.Markup.VoiceHighlight;
        var general_shortcuts = new (string Token, string Label)[]
        {
            ("⇧Tab",  "perm mode"),
            ("Esc",   "cancel"),
            ("^C^C",  "exit"),
            ("^O",    "expand"),
            ("^G",    "paste image"),
        };
        var voice_shortcuts = new (string Token, string Label)[]
        {
            ("^Y", "voice (STT)"),
            ("^S", "speak (TTS)"),
        };

        // Ceiling split: with 5 general shortcuts the first column gets 3 and the second 2.
        var general_count = (general_shortcuts.Length + 1) / 2;
        var general_right = general_shortcuts.Length - general_count;
        var two_col = key_cell_width * 2 + 2;
        // 11 is the visible width of "── general " before the fill; a floor of 1 keeps at least
        // one dash.
        var gen_fill = Math.Max(1, two_col - 11);  // tail of "── general ─…"
        // 9 is the visible width of "── voice " before the fill.
        var voice_fill = Math.Max(1, key_cell_width - 9); // tail of "── voice ─…"
        var general_sub = $"[{dim_color}]── [/][{primary}]general[/][{dim_color}] {new string('─', gen_fill)}[/]";
        var voice_sub = $"[{dim_color}]── [/][{voice_color}]voice[/][{dim_color}] {new string('─', voice_fill)}[/]";

        var right = new List<string>
        {
            $"[{primary}]Tips[/]",
            $"[{secondary}]Type [/][{primary}]/[/][{secondary}] commands · [/][{primary}]@[/][{secondary}] files · [/][{primary}]![/][{secondary}] shell[/]",
            $"[{secondary}]Submit [/][{primary}]↩[/][{secondary}] · newline [/][{primary}]⇧↩[/][{secondary}] · history [/][{primary}]↑↓[/]",
            $"{general_sub}  {voice_sub}",
        };
        {
            // Row count is the tallest of the three columns; shorter columns are padded with
            // blanks so later cells stay aligned.
            var rows = Math.Max(general_count, Math.Max(general_right, voice_shortcuts.Length));
            for (var r = 0; r < rows; r++)
            {
                var left_cell = r < general_count
                    ? FormatKeyCell(general_shortcuts[r].Token, general_shortcuts[r].Label,
                        key_cell_width, 6, primary, secondary)
                    : new string(' ', key_cell_width);
                var right_cell = r < general_right
                    ? FormatKeyCell(general_shortcuts[general_count + r].Token, general_shortcuts[general_count + r].Label,
                        key_cell_width, 6, primary, secondary)
                    : new string(' ', key_cell_width);
                var voice_cell = r < voice_shortcuts.Length
                    ? FormatKeyCell(voice_shortcuts[r].Token, voice_shortcuts[r].Label,
                        key_cell_width, 4, voice_color, secondary)
                    : "";
                right.Add($"{left_cell}  {right_cell}  {voice_cell}");
            }
        }

        // Breathing room before the panel's bottom border.
        right.Add("");
        right.Add("");

        // ── Top border with the agent name in the middle ─────────────
        var title = "✻ Welcome to cyvaza";
        var title_markup = $"[bold {primary}]{MarkupEscape.For(title)}[/]";
        var title_width = MarkupMeasure.VisibleLength(title_markup);
        // 5 accounts for "╭─", the two spaces around the title and "╮", so the top border matches
        // panel width; clamped to 3 when the title nearly fills it.
        var top_fill = panel - title_width - 5;
        if (top_fill < 3)
        {
            top_fill = 3;
        }

        // Title is escaped because it is passed through markup even though it is a fixed string.
        _sink.MarkupLine($"[{border_color}]╭─[/] {title_markup} [{border_color}]{new string('─', top_fill)}╮[/]");

        var row_count = Math.Max(left.Count, right.Count);
        for (var row = 0; row < row_count; row++)
        {
            var left_row = row < left.Count ? left[row] : "";
            var right_row = row < right.Count ? right[row] : "";

            var left_visible = MarkupMeasure.VisibleLength(left_row);
            var left_pad_total = left_width - left_visible;
            // Centres the left row; an odd remainder goes to the right pad. Overlong rows clamp
            // both pads to 0 instead of throwing on a negative string length.
            var left_pad_left = (left_width - left_visible) / 2;
            var left_pad_right = left_pad_total - left_pad_left;
            if (left_pad_left < 0)
            {
                left_pad_left = 0;
            }
            if (left_pad_right < 0)
            {
                left_pad_right = 0;
            }

            // Right rows are left-aligned; a row wider than the column is written as is and pushes
            // the right border out.
            var right_pad_total = right_column_width - MarkupMeasure.VisibleLength(right_row);
            if (right_pad_total < 0)
            {
                right_pad_total = 0;
            }

            _sink.MarkupLine(
                $"[{border_color}]│[/]    {new string(' ', left_pad_left)}{left_row}{new string(' ', left_pad_right)}    [{border_color}]│[/] {right_row}{new string(' ', right_pad_total)} [{border_color}]│[/]");
        }

        // panel - 2 dashes plus both corners make the bottom border exactly panel cells wide.
        _sink.MarkupLine($"[{border_color}]╰{new string('─', panel - 2)}╯[/]");

        // ── Recent sessions (non-border) ─────────────────────────────────────
        // Filter out the current session and sessions without a title. Cap
        // at 10 so the banner stays bounded on long-tail histories.
        var activity = new List<SessionRecord>();
        // The current session and untitled ones are skipped before the cap, so up to 10 eligible
        // sessions are kept regardless of how many were skipped.
        foreach (var s in recent_sessions)
        {
            if (s.Id == current_session_id)
            {
                continue;
            }
            if (string.IsNullOrEmpty(s.Title))
            {
                continue;
            }
            if (activity.Count >= 10)
            {
                break;
            }
            activity.Add(s);
        }

        // Replaced on every banner write, even when empty, so stale digit mappings from an earlier
        // banner are dropped.
        _displayed_sessions = activity;

        if (activity.Count > 0)
        {
            _sink.WriteLine();
            _sink.MarkupLine($"[{dim_color}]Recent sessions:[/]");
            for (var i = 0; i < activity.Count; i++)
            {
                var s = activity[i];
                var when = s.LastActiveAt.ToString("MMM d HH:mm");
                var cost = s.TotalCostUsd > 0 ? $"  ${s.TotalCostUsd:F2}" : "";
                var idx = i + 1;
                // Only 1-9 have a digit prefix; the tenth entry is shown indented with no number
                // and cannot be picked by key.
                var idx_prefix = idx <= 9 ? $"[{primary}]{idx}[/] " : "  ";
                // Reserve space for the date column and the cost so they are
                // never pushed out by a long title.
                var title_space = 19 + cost.Length;
                var max_title = Math.Max(20, term_width - title_space);
                // Title is non-null here because untitled sessions were filtered out above.
                var shown_title = MarkupMeasure.TruncateByWidth(s.Title!, max_title);
                _sink.MarkupLine(
                    $"  {idx_prefix}[{dim_color}]{MarkupEscape.For(when)}[/]  {MarkupEscape.For(shown_title)}[{dim_color}]{MarkupEscape.For(cost)}[/]");
            }

            // Example: 12 displayed sessions still reads "Press 1-9".
            _sink.MarkupLine($"  [{dim_color}]Press 1-{Math.Min(activity.Count, 9)} to resume a session[/]");
        }

        _sink.WriteLine();
    }

    public void WriteSessionList(IReadOnlyList<SessionRecord> sessions, string current_session_id)
    {
        using var _ = _sink.BeginBatch();
        if (sessions.Count == 0)
        {
            _sink.MarkupLine($"[{ThemeColors.Markup.System}]  No sessions found.[/]");
            return;
        }

        _sink.WriteLine();
        _sink.MarkupLine($"[bold {ThemeColors.Markup.Accent}]  Sessions[/]");
        _sink.WriteLine();

        // Only the first 15 sessions are listed; the rest are summarised as a count.
        var show = Math.Min(sessions.Count, 15);
        for (var i = 0; i < show; i++)
        {
            var s = sessions[i];
            var date = s.LastActiveAt.ToString("MMM d HH:mm");
            var title = s.Title ?? "(untitled)";
            var cost = s.TotalCostUsd > 0 ? $"${s.TotalCostUsd:F2}" : "";
            var current = s.Id == current_session_id ? " ←" : "";
            // Ids shorter than 8 characters are shown whole instead of throwing.
            var short_id = s.Id.Length >= 8 ? s.Id.Substring(0, 8) : s.Id;
            _sink.MarkupLine(
                $"  [{ThemeColors.Markup.Dim}]{MarkupEscape.For(date)}[/]  {MarkupEscape.For(title)}  [{ThemeColors.Markup.Dim}]{MarkupEscape.For(s.Model)} · {MarkupEscape.For(cost)} · {MarkupEscape.For(short_id)}{MarkupEscape.For(current)}[/]");
        }

        if (sessions.Count > show)
        {
            _sink.MarkupLine($"  [{ThemeColors.Markup.Dim}]… and {sessions.Count - show} more[/]");
        }
    }

    /// <summary>
    /// Compact view of a restored session transcript. Skips system and tool
    /// messages, truncates user input at the first newline with a 120-char
    /// display cap, and shows only the assistant text's first 4 non-blank
    /// lines (with a "… (truncated)" marker). Tool calls become subject lines
    /// so the history visually rhymes with the chat the user is about to
    /// continue.
    /// </summary>
    public void WriteSessionHistory(IReadOnlyList<ChatMessage> messages)
    {
        using var _ = _sink.BeginBatch();

        var dim_color = ThemeColors.Markup.Dim;
        var accent = ThemeColors.Markup.Accent;

        foreach (var msg in messages)
        {
            if (msg.Role == ChatRole.System || msg.Role == ChatRole.Tool)
            {
                continue;
            }

            if (msg.Role == ChatRole.User)
            {
                // Skip empty rows and compaction summaries.
                var user_text = ExtractText(msg.Contents);
                // Compaction summaries and XML-mode tool results are stored as user messages and
                // would otherwise appear as if the user had typed them.
                if (string.IsNullOrEmpty(user_text) || user_text.StartsWith("[Conversation compacted") || user_text.StartsWith("[Tool Results]"))
                {
                    continue;
                }

                // Only the first line is shown; 117 characters plus "..." keeps the result at 120.
                var prompt_one_line = user_text.Split(new[] { '\n' })[0];
                if (prompt_one_line.Length > 120)
                {
                    prompt_one_line = prompt_one_line.Substring(0, 117) + "...";
                }

                _sink.WriteLine();
                _sink.MarkupLine(
                    $"[{ThemeColors.Markup.User}]{UserGlyph}[/] {MarkupEscape.For(prompt_one_line)}");
                continue;
            }

            if (msg.Role == ChatRole.Assistant)
            {
                var contents = ToolCallXmlParser.SplitContents(msg.Contents).ToList();
                // Skip blank assistant text (e.g. messages holding only tool calls).
                var text = ExtractText(contents);
                if (!string.IsNullOrEmpty(text))
                {
                    // Carriage returns are removed first so CRLF text does not leave a stray "\r"
                    // on each line.
                    var raw_lines = text.Replace("\r", "").Split('\n');
                    var shown = 0;
                    _sink.WriteLine();
                    foreach (var line in raw_lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        var glyph = shown == 0
                            ? $"[{accent}]{AssistantGlyph}[/] "
                            : $"[{dim_color}]│[/] ";
                        // Each shown line is capped at 200 characters, 197 plus "...".
                        var display = line.Length > 200 ? line.Substring(0, 197) + "..." : line;
                        _sink.MarkupLine(glyph + $"[{ThemeColors.Markup.Text}]{MarkupEscape.For(display)}[/]");
                        shown++;
                        if (shown >= 4)
                        {
                            break;
                        }
                    }

                    // Counted over all lines, not just the ones shown, so the marker appears only
                    // when non-blank lines were actually dropped.
                    var total_non_blank = raw_lines.Count(l => !string.IsNullOrWhiteSpace(l));
                    if (total_non_blank > 4)
                    {
                        _sink.MarkupLine($"  [{dim_color}]… (truncated)[/]");
                    }
                }

                // Tool calls are listed after the message text, each on its own line with the
                // assistant glyph, whether or not any text was shown.
                foreach (var c in contents.OfType<FunctionCallContent>())
                {
                    var sub = ToolArgFormatter.Format(c.Name, c.Arguments != null
                        ? System.Text.Json.JsonSerializer.Serialize(c.Arguments) : "");
                    string line;
                    if (string.IsNullOrEmpty(sub))
                    {
                        line = $"[{accent}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(c.Name)}[/]";
                    }
                    else
                    {
                        line = $"[{accent}]{AssistantGlyph}[/] [bold]{MarkupEscape.For(c.Name)}[/]([{ThemeColors.Markup.Tool}]{MarkupEscape.For(sub)}[/])";
                    }

                    _sink.WriteLine();
                    _sink.MarkupLine(line);
                }
            }
        }
    }

    public void WriteClearedDivider()
    {
        using var _ = _sink.BeginBatch();
        var term_width = MarkupMeasure.TerminalWidth();
        var panel = Math.Max(term_width - 2, 40);
        const string Label = " conversation cleared ";
        // Same panel width as the banner, so the divider lines up with its borders; each side
        // keeps at least one dash when the label nearly fills it.
        var remaining = panel - Label.Length;
        var left = remaining / 2;
        var right = remaining - left;
        if (left < 1) { left = 1; }
        if (right < 1) { right = 1; }
        _sink.WriteLine();
        _sink.MarkupLine(
            $"[{ThemeColors.Markup.Dim}]{new string('─', left)}{Label}{new string('─', right)}[/]");
        _sink.WriteLine();
    }

    private static string ExtractText(IEnumerable<AIContent> contents)
    {
        // Joins every text part of the message with no separator and ignores non-text content such
        // as tool calls.
        return string.Join("", contents.OfType<TextContent>().Where(t => t.Text != null).Select(t => t.Text));
    }

    /// <summary>
    /// A welcome-banner key/value cell: the shortcut token left-aligned in a
    /// fixed-width column (each token padded to token_align), then its
    /// description. The cell is padded to width so the columns of the
    /// three-column table stay aligned.
    /// </summary>
    private static string FormatKeyCell(string token, string description, int width, int token_align, string accent_color, string text_color)
    {
        // At least one space always separates token and description, even when the token is as
        // long as token_align.
        var tok_pad = Math.Max(1, token_align - token.Length);
        var visible = token.Length + tok_pad + description.Length;
        var right = Math.Max(0, width - visible);
        // Token and description are inserted without escaping, so they must not contain markup
        // brackets.
        return $"[{accent_color}]{token}[/]{new string(' ', tok_pad)}[{text_color}]{description}[/]{new string(' ', right)}";
    }
}
