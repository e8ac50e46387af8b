/*
 * Exercises the terminal UI's input classes. It covers @file completion and expansion, image
 * attachments and the user message built from them, file-URI detection, the status bar's last row,
 * prompt history kept per session, key mapping and the editor's newline keys, Ctrl+C handling,
 * bracketed paste decoding and theme loading. The class points HOME at a temporary directory and
 * belongs to the "HOME" collection, which xUnit does not run in parallel with other classes in
 * that collection. Each test starts from a project directory holding notes.txt and pic.png. The
 * class also serves as its own attachment refresh sink, ignoring refresh requests.
 */
using CyvaZa.Core.Permissions;
using CyvaZa.Tui.Attachments;
using CyvaZa.Tui.Clipboard;
using CyvaZa.Tui.Completion;
using CyvaZa.Tui.Dispatch;
using CyvaZa.Tui.Input;
using CyvaZa.Tui.Layout;
using CyvaZa.Tui.Rendering;
using CyvaZa.Tui.Themes;
using CyvaZa.Voice;
using Microsoft.Extensions.AI;
using Spectre.Console;

namespace CyvaZa.Tests.Input;

/// <summary>
/// @file, images, prompt history, keys and the custom theme through the classes SpectreApp wires.
/// </summary>
[Collection("HOME")]
public sealed class InputTests : IDisposable, IAttachmentRefreshSink
{
    /// <summary>
    /// The content of pic.png, compared byte for byte with the image data sent to a vision model.
    /// </summary>
    private static readonly byte[] s_png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
    private readonly string _home = Directory.CreateTempSubdirectory("cyvaza-home").FullName;
    private readonly string _project = Directory.CreateTempSubdirectory("cyvaza-proj").FullName;
    private readonly string? _old_home = Environment.GetEnvironmentVariable("HOME");

    public InputTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        File.WriteAllText(Path.Combine(_project, "notes.txt"), "line1\nline2\n");
        File.WriteAllBytes(Path.Combine(_project, "pic.png"), s_png);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _old_home);
        Directory.Delete(_home, true);
        Directory.Delete(_project, true);
    }

    /// <summary>
    /// Refresh requests from AttachmentManager are ignored, since these tests read its state
    /// directly.
    /// </summary>
    public void RequestRefresh() { }

    [Fact]
    public void At_file_completes_then_inlines_a_text_file_and_turns_an_image_into_an_attachment()
    {
        var completion = new CombinedCompletionHandler(_project);
        // The cursor at 7 is the end of "see @no".
        CompletionResult partial = completion.Handle("see @no", 7);
        Assert.True(partial.IsActive);
        // Only notes.txt starts with "no", so there is exactly one suggestion, and it keeps the
        // "@".
        Assert.Equal("@notes.txt", Assert.Single(partial.Items).ReplacementText);
        // A name typed in full leaves Enter free to send.
        Assert.False(completion.Handle("see @notes.txt", 14).IsActive);

        (string text, IReadOnlyList<DetectedAttachment> images) = AtFileExpander.ExpandWithAttachments(
            "see @notes.txt and @pic.png", _project, null, true);

        // A text file is inlined as its name in backticks followed by its content in a fenced
        // block.
        Assert.Contains("`notes.txt`\n```\nline1\nline2\n```", text);
        // The image is replaced in the text by a placeholder and returned separately as an
        // attachment.
        Assert.Contains("[image: pic.png]", text);
        DetectedAttachment image = Assert.Single(images);
        Assert.Equal(("image/png", Path.Combine(_project, "pic.png")), (image.MediaType, image.ResolvedPath));
    }

    [Fact]
    public void Text_after_an_inlined_file_starts_on_the_line_after_its_closing_fence()
    {
        File.WriteAllText(Path.Combine(_project, "cfg.toml"), "a = 1");
        (string text, _) = AtFileExpander.ExpandWithAttachments("explain @notes.txt please, then @cfg.toml too", _project);
        // A fence takes a language tag from a known extension, "toml" here, and none for .txt.
        // Text after a closing fence starts on a new line, keeping its leading space.
        Assert.Equal("explain `notes.txt`\n```\nline1\nline2\n```\n please, then `cfg.toml`\n```toml\na = 1\n```\n too", text);
    }

    [Fact]
    public void An_attached_path_goes_out_as_image_content_only_to_a_vision_model()
    {
        var attachments = new AttachmentManager(new NoClipboard(), new ChatRenderer(), this, "local/stub-vision-model", () => _project);
        // Only the PNG is accepted as pending; notes.txt is not added.
        attachments.AttachFromPath("pic.png");
        attachments.AttachFromPath("notes.txt");
        Assert.Equal(1, attachments.PendingCount);

        // Drain hands over the pending list and leaves the manager empty.
        List<PendingAttachment> sent = attachments.Drain();
        Assert.Equal(0, attachments.PendingCount);
        // For a vision model the image goes out as DataContent with the file's bytes, and the
        // message text stays just "look".
        ChatMessage message = AttachmentManager.BuildUserMessage("look", sent, vision: true);
        DataContent image = Assert.Single(message.Contents.OfType<DataContent>());
        Assert.Equal("image/png", image.MediaType);
        Assert.Equal(s_png, image.Data.ToArray());
        Assert.Equal("look", message.Text);

        // Without vision no binary content is sent, and the image is mentioned by name in the text
        // instead.
        ChatMessage text_only = AttachmentManager.BuildUserMessage("look", sent, vision: false);
        Assert.Empty(text_only.Contents.OfType<DataContent>());
        Assert.Contains("pic.png", text_only.Text);
    }

    [Fact]
    public void A_file_uri_becomes_an_attachment_only_when_the_image_exists()
    {
        string pic = Path.Combine(_project, "pic.png");
        AttachmentExtraction found = AttachmentPathDetector.ExtractAndStrip($"see {new Uri(pic)} now", _project);
        // The URI is removed from the input, leaving the two spaces that surrounded it.
        Assert.Equal((pic, "see  now"), (Assert.Single(found.Attachments).ResolvedPath, found.StrippedInput));

        string missing = new Uri(Path.Combine(_project, "gone.png")).ToString();
        // A URI to a file that does not exist is not an attachment, and the input is left
        // unchanged.
        AttachmentExtraction kept = AttachmentPathDetector.ExtractAndStrip($"see {missing} now", _project);
        Assert.Empty(kept.Attachments);
        Assert.Equal($"see {missing} now", kept.StrippedInput);
    }

    [Fact]
    public void The_pending_image_count_keeps_the_status_bar_on_one_row()
    {
        // A state with two pending images, which the last row must show.
        var state = new StatusBarState(false, default, PermissionMode.Auto, "local/stub-vision-model", "$0.00", "1.4K", "abcd1234",
            0, VoiceActivity.Idle, false, 2, null);
        var writer = new StringWriter();
        // No ANSI codes and no colour, so the written output is plain text whose rows can be
        // counted and measured.
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors, Out = new AnsiConsoleOutput(writer),
        });
        console.Profile.Width = 80;
        console.Write(TuiLayout.BuildInputLayout(new Markup("x"), null, state, new StatusBar(), "abcd1234", false, 80));

        // The trailing newline is trimmed first so the split does not yield an empty last row.
        string[] rows = writer.ToString().TrimEnd('\n').Split('\n');
        // The input layout renders as six rows, and the last one is the status bar.
        Assert.Equal(6, rows.Length);
        Assert.StartsWith("[Auto] · 📎 2 images", rows[^1]);
        // Measured in terminal cells, so the wide 📎 is counted by its cell width. The bar must
        // fill exactly the 80 columns.
        Assert.Equal(80, rows[^1].GetCellWidth());
    }

    [Fact]
    public void History_walks_this_sessions_prompts_again_after_a_restart()
    {
        // Prompts added under a session id are stored where a new PromptHistory with the same id
        // finds them.
        var first = new PromptHistory { SessionId = "s1" };
        first.Add("one");
        first.Add("two");
        // A different session's prompt must not show up in s1's history.
        new PromptHistory { SessionId = "s2" }.Add("other session");

        var restarted = new PromptHistory { SessionId = "s1" };
        // The first Previous gets the unsent draft and returns the newest prompt.
        Assert.Equal("two", restarted.Previous("draft"));
        Assert.Equal("one", restarted.Previous("two"));
        // At the oldest prompt there is nothing earlier, so Previous returns null.
        Assert.Null(restarted.Previous("one"));
        Assert.Equal("two", restarted.Next());
        // Walking forward past the newest prompt gives the saved draft back.
        Assert.Equal("draft", restarted.Next());
    }

    [Fact]
    public void Keys_map_to_their_actions_and_the_newline_keys_reach_the_editor()
    {
        // Builds a key with the given modifiers, turning each flag into ConsoleKeyInfo's shift,
        // alt and control booleans.
        static ConsoleKeyInfo Key(ConsoleKey key, char ch = '\0', ConsoleModifiers mods = 0) =>
            new(ch, key, (mods & ConsoleModifiers.Shift) != 0, (mods & ConsoleModifiers.Alt) != 0, (mods & ConsoleModifiers.Control) != 0);

        Assert.Equal(InputAction.Cancel, KeyBindings.Map(Key(ConsoleKey.Escape, '\u001b'), false).Action);
        Assert.Equal(InputAction.CtrlC, KeyBindings.Map(Key(ConsoleKey.C, '\u0003', ConsoleModifiers.Control), false).Action);
        Assert.Equal(InputAction.CtrlO, KeyBindings.Map(Key(ConsoleKey.O, '\u000f', ConsoleModifiers.Control), false).Action);
        Assert.Equal(InputAction.GrabClipboardImage, KeyBindings.Map(Key(ConsoleKey.G, '\u0007', ConsoleModifiers.Control), false).Action);
        Assert.Equal(InputAction.Submit, KeyBindings.Map(Key(ConsoleKey.Enter, '\r'), false).Action);
        // With a completion showing, the second argument, Enter accepts it instead of submitting.
        Assert.Equal(InputAction.AcceptCompletion, KeyBindings.Map(Key(ConsoleKey.Enter, '\r'), true).Action);
        Assert.Equal(InputAction.HistoryPrev, KeyBindings.Map(Key(ConsoleKey.UpArrow), false).Action);

        var editor = new PromptEditor(new PromptHistory());
        var router = new InputCommandRouter(editor);
        editor.InsertText("a");
        // Alt+Enter is handled by the router as a newline, not a submit.
        Assert.True(router.TryHandle(KeyBindings.Map(Key(ConsoleKey.Enter, '\r', ConsoleModifiers.Alt), false)));
        editor.InsertText("b");
        // Ctrl+J arrives as '\n' and also inserts a newline.
        Assert.True(router.TryHandle(KeyBindings.Map(Key(ConsoleKey.J, '\n', ConsoleModifiers.Control), false)));
        editor.InsertText("c");
        Assert.Equal("a\nb\nc", editor.Text);
    }

    [Fact]
    public void Ctrl_c_cancels_a_run_and_twice_when_idle_quits()
    {
        using var controller = new AgentRunController(new InputFocusOwner());
        using (AgentRunController.RunScope run = controller.Begin(CancellationToken.None))
        {
            // During a run, Ctrl+C cancels that run's token instead of exiting.
            Assert.Equal(CtrlCAction.CancelRunIdle, controller.HandleCtrlC(0).Action);
            Assert.True(run.Token.IsCancellationRequested);
        }
        // Once the run scope is disposed the controller is idle, and this Ctrl+C asks to exit.
        Assert.Equal(CtrlCAction.Exit, controller.HandleCtrlC(0).Action);
        Assert.True(controller.ShouldExit);
    }

    [Fact]
    public void A_paste_split_across_reads_or_ending_in_escape_arrives_whole_and_a_bare_escape_is_released()
    {
        // With a zero timeout, a lone escape can be released on any later Tick.
        var decoder = new BracketedPasteDecoder(TimeSpan.Zero);
        List<BracketedPasteDecoder.Event> Feed(string keys) =>
            keys.SelectMany(ch => decoder.Process(new ConsoleKeyInfo(ch, ch == '\u001b' ? ConsoleKey.Escape : 0, false, false, false))).ToList();

        // The start marker and part of the content produce no event yet: the decoder holds the
        // partial paste across reads.
        Assert.Empty(Feed("\u001b[200~first\r\nsec"));
        var paste = Assert.IsType<BracketedPasteDecoder.Paste>(Assert.Single(Feed("ond\u001b[201~")));
        // The rest completes the paste as one event, with "\r\n" turned into "\n".
        Assert.Equal("first\nsecond", paste.Text);
        // An escape as the last pasted character does not hide the end marker right after it.
        var ending_in_escape = Assert.IsType<BracketedPasteDecoder.Paste>(Assert.Single(Feed("\u001b[200~a\u001b\u001b[201~")));
        Assert.Equal("a\u001b", ending_in_escape.Text);
        // After the paste ends, a plain key passes straight through.
        Assert.IsType<BracketedPasteDecoder.Pass>(Assert.Single(Feed("b")));

        // A bare escape could be the start of a marker, so it is held back at first.
        Assert.Empty(Feed("\u001b"));
        // A Tick one second later releases the held escape as an ordinary key.
        var flush = Assert.IsType<BracketedPasteDecoder.Flush>(Assert.Single(decoder.Tick(DateTime.UtcNow.AddSeconds(1))));
        Assert.Equal(ConsoleKey.Escape, Assert.Single(flush.Keys).Key);
    }

    [Fact]
    public void The_theme_file_is_loaded_and_a_broken_one_falls_back_to_the_default()
    {
        string path = Path.Combine(_home, ".cyvaza", "theme.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string[] keys = ["Accent", "AccentSoft", "User", "Tool", "ToolSuccess", "Error", "DiffAdded", "DiffRemoved",
            "Heading", "Code", "System", "Dim", "Text", "Rule", "VoiceHighlight", "PlanMode"];
        // ParseHex takes a colour with or without its '#'; the markup colours get it either way.
        File.WriteAllText(path, "{" + string.Join(",", keys.Select(k => $"\"{k}\":\"1e90ff\"")) + "}");
        try
        {
            Theme.LoadFromConfig();
            // "1e90ff" is red 0x1e, green 0x90, blue 0xff, which is 30, 144, 255.
            Assert.Equal(new Spectre.Console.Color(30, 144, 255), Theme.Accent);
            Assert.Equal("#1e90ff", Theme.Markup.PlanMode);

            // Truncated JSON cannot be parsed, so loading must fall back to the default theme as a
            // whole.
            File.WriteAllText(path, """{"Accent":"#1e90ff",""");
            Theme.LoadFromConfig();
            Assert.Same(DefaultTheme.Instance, Theme.Current);
        }
        finally
        {
            // Theme is static and shared by other tests, so the default is restored even when an
            // assertion fails.
            Theme.SetCurrent(DefaultTheme.Instance);
        }
    }

    private sealed class NoClipboard : IClipboardImageReader
    {
        /// <summary>
        /// Never has an image, so attachments in these tests come only from paths.
        /// </summary>
        public Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token) => Task.FromResult<ClipboardImage?>(null);
    }
}
