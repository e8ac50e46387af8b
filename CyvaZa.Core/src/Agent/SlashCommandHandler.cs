using CyvaZa.Core.Permissions;

namespace CyvaZa.Core.Agent;

// Spec for a preflight Yes/No confirmation prompt. Surfaces (CLI menu /
// ACP RequestPermissionAsync) collect the user's Confirm/Cancel choice
// before the command's destructive action runs.
public sealed record PreflightConfirmSpec(
    string Title,
    string Question,
    string ConfirmLabel = "Yes",
    string CancelLabel = "No",
    bool DefaultOnCancel = false,
    bool DefaultSelectionIsConfirm = false);

// Result of processing a slash command.
public sealed class SlashCommandResult
{
    /// <summary>
    /// For /quit this is set together with PreflightConfirm, so a surface must collect the confirm
    /// choice before acting on it.
    /// </summary>
    public bool ShouldQuit { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Null leaves the current mode unchanged.
    /// </summary>
    public PermissionMode? NewMode { get; init; }
    // Optional side-effect request handled by the caller (e.g. "cost", "compact", "context").
    public string? Action { get; init; }
    // When true, the caller should drop the in-memory conversation and reply
    // with a fresh "Conversation cleared." message.
    public bool ClearConversation { get; init; }
    // When set, the surface should collect a Yes/Cancel preflight choice
    // before actually applying this result.
    public PreflightConfirmSpec? PreflightConfirm { get; init; }
}

// Routes slash commands (/help, /clear, /quit, ...).
public static class SlashCommandHandler
{
    // Single source of truth consumed by the CLI dispatcher, the in-app
    // autocomplete, and the ACP command list.
    public static readonly SlashCommandSpec[] Commands =
    [
        new("/help", "Show this help"),
        new("/clear", "Clear conversation", ExposeToIde: false),
        new("/mode", "Cycle permission mode"),
        new("/plan", "Enter plan mode"),
        new("/model", "Switch model", ArgumentHint: "provider/model"),
        new("/models", "Manage model list and properties", ExposeToIde: false),
        new("/providers", "Manage provider instances", ExposeToIde: false),
        new("/cost", "Show usage stats"),
        new("/compact", "Compact context"),
        new("/context", "Show context usage"),
        new("/sessions", "Browse sessions", ExposeToIde: false),
        new("/resume", "Resume a session by ID", ArgumentHint: "session id", ExposeToIde: false),
        // Interactive + CLI-only commands. /attach and /voice and /tts are
        // terminal concepts with no IDE-client equivalent. /quit and /exit are
        // terminal-only too — the IDE owns the agent's lifecycle.
        new("/attach", "Queue an image for the next prompt: /attach path/to/image.png",
            ArgumentHint: "path/to/image.png", ExposeToIde: false),
        new("/voice", "Toggle voice recording (Ctrl+Y)", ExposeToIde: false),
        new("/tts", "Toggle auto-speak (Ctrl+S)", ExposeToIde: false),
        new("/quit", "Exit", ExposeToIde: false),
        new("/exit", "Exit", ExposeToIde: false),
    ];

    /// <summary>
    /// Display-only: Handle never dispatches from this table, and BuildHelpMessage is its only
    /// reader here.
    /// </summary>
    public static readonly (string Key, string Description)[] KeyBindings =
    [
        ("Shift+Tab", "Cycle permission mode"),
        ("Esc", "Cancel running agent / dismiss popup / clear pending attachments"),
        ("Ctrl+C", "Cancel agent (twice within 2s to exit)"),
        ("Ctrl+O", "Expand most recent collapsed output"),
        ("Ctrl+G", "Grab image from clipboard as attachment"),
        ("Ctrl+Y", "Toggle voice recording"),
        ("Ctrl+S", "Toggle auto-speak"),
        ("!command", "Run shell command"),
        ("@path", "Attach a file (images become attachments, text inlines as code block)"),
    ];

    // Returns the help text shown to users, derived from the same metadata
    // tables the dispatcher uses. This eliminates drift between the in-terminal
    // /help output and the IDE-facing advertised commands.
    private static string BuildHelpMessage()
    {
        // Every command is padded to the longest literal so the descriptions line up. "/providers"
        // is 10 chars, so "/help" gets 5 spaces of padding.
        var cmdWidth = 0;
        foreach (var spec in Commands)
            if (spec.Command.Length > cmdWidth) cmdWidth = spec.Command.Length;

        var keyWidth = 0;
        foreach (var (k, _) in KeyBindings)
            if (k.Length > keyWidth) keyWidth = k.Length;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("  Commands:");
        foreach (var spec in Commands)
            sb.Append("    ").Append(spec.Command.PadRight(cmdWidth)).Append("  — ").AppendLine(spec.Description);
        sb.AppendLine();
        sb.AppendLine("  Key bindings:");
        // The loop is indexed so that no newline follows the last binding, and the help text ends
        // without a trailing line break.
        for (var i = 0; i < KeyBindings.Length; i++)
        {
            var (k, d) = KeyBindings[i];
            sb.Append("    ").Append(k.PadRight(keyWidth)).Append("  — ").Append(d);
            if (i < KeyBindings.Length - 1) sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// This maps input to a result and applies nothing itself. Matching ignores surrounding
    /// whitespace and letter case, and only /mode reads the current mode.
    /// </summary>
    public static SlashCommandResult Handle(string input, PermissionMode current_mode)
    {
        var trimmed = input.Trim();
        // Both forms are kept. The lowered text is matched against, while arguments are sliced
        // from the trimmed text so session ids and paths keep their case. ToLowerInvariant keeps
        // the length, so prefix offsets line up in both strings.
        var lower = trimmed.ToLowerInvariant();

        // /resume and /resume <session-id> bypass the switch because the
        // command carries an argument. Bare /resume opens the CLI picker; /resume
        // <id> requests the named session.
        if (lower == "/resume")
            return new SlashCommandResult { Action = "resume-pick" };
        // The separator must be a space. Since the input was trimmed, a bare "/resume " already
        // matched above, and a tab after /resume falls through to the unknown-command branch.
        if (lower.StartsWith("/resume "))
        {
            var sid = trimmed["/resume ".Length..].Trim();
            if (string.IsNullOrEmpty(sid))
                return new SlashCommandResult { Action = "resume-pick" };
            return new SlashCommandResult { Action = "resume:" + sid };
        }

        // /attach with no path is invalid; require an explicit argument so the
        // CLI layer doesn't have to second-guess intent.
        if (lower == "/attach")
            return new SlashCommandResult { Message = "  Usage: /attach <path/to/image.png>" };
        if (lower.StartsWith("/attach "))
        {
            // Strip surrounding quotes if present, so users can
            // type /attach "path with spaces.png" or '/tmp/x.png' naturally.
            var path = trimmed["/attach ".Length..].Trim().Trim('"', '\'');
            // This is reached when the argument is only quote characters, e.g. /attach "". Trim
            // strips every leading and trailing quote, matched or not.
            if (string.IsNullOrEmpty(path))
                return new SlashCommandResult { Message = "  Usage: /attach <path/to/image.png>" };
            return new SlashCommandResult { Action = "attach:" + path };
        }

        // Only exact whole-line matches count. Any trailing argument, such as /model x, lands in
        // the unknown branch.
        return lower switch
        {
            "/quit" or "/exit" => new SlashCommandResult
            {
                ShouldQuit = true,
                PreflightConfirm = new PreflightConfirmSpec(
                    Title: "Exit",
                    Question: "Exit cyvaza?",
                    ConfirmLabel: "Quit",
                    CancelLabel: "Stay"),
            },
            "/help" => new SlashCommandResult
            {
                Message = BuildHelpMessage(),
            },
            "/clear" => new SlashCommandResult
            {
                ClearConversation = true,
                Message = "  Conversation cleared.",
                PreflightConfirm = new PreflightConfirmSpec(
                    Title: "Clear conversation",
                    Question: "Discard the current conversation? This cannot be undone.",
                    ConfirmLabel: "Clear",
                    CancelLabel: "Keep"),
            },
            "/mode" => HandleMode(current_mode),
            "/plan" => new SlashCommandResult
            {
                NewMode = PermissionMode.Plan,
                Message = "  Plan mode activated. Only read-only tools available.",
            },
            "/cost" => new SlashCommandResult { Action = "cost" },
            "/compact" => new SlashCommandResult { Action = "compact" },
            "/context" => new SlashCommandResult { Action = "context" },
            "/model" => new SlashCommandResult { Action = "model" },
            "/models" => new SlashCommandResult { Action = "models" },
            "/providers" => new SlashCommandResult { Action = "providers" },
            "/sessions" => new SlashCommandResult { Action = "sessions" },
            "/voice" => new SlashCommandResult { Action = "voice" },
            "/tts" => new SlashCommandResult { Action = "tts" },
            _ => new SlashCommandResult
            {
                Message = $"  Unknown command: {lower}. Type /help for available commands.",
            },
        };
    }

    private static SlashCommandResult HandleMode(PermissionMode current)
    {
        // Modes cycle in declaration order and wrap from Auto back to Default. An out-of-range
        // value also resets to Default.
        var next = current switch
        {
            PermissionMode.Default => PermissionMode.AcceptEdits,
            PermissionMode.AcceptEdits => PermissionMode.Plan,
            PermissionMode.Plan => PermissionMode.Auto,
            PermissionMode.Auto => PermissionMode.Default,
            _ => PermissionMode.Default,
        };

        // The message uses the enum member name, e.g. "  Mode: AcceptEdits".
        return new SlashCommandResult
        {
            NewMode = next,
            Message = $"  Mode: {next}",
        };
    }
}
