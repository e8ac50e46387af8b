namespace CyvaZa.Tui.Input;

/// <summary>
/// A key translated by <see cref="KeyBindings.Map"/> into what it asks for. Only
/// <see cref="InputAction.InsertChar"/> carries a <see cref="Character"/>.
/// </summary>
public readonly record struct InputCommand(InputAction Action, char Character = '\0');

/// <summary>
/// What a key asks for. Editing actions are handled by <see cref="InputCommandRouter"/>; the rest
/// (submit, cancel, Ctrl chords, mode cycling) fall through to the app.
/// </summary>
public enum InputAction
{
    None,
    InsertChar,
    Newline,
    Submit,
    Cancel,
    CtrlC,
    CtrlO,
    VoiceToggle,
    TtsToggle,
    GrabClipboardImage,
    CycleMode,
    AcceptCompletion,
    PopupUp,
    PopupDown,
    HistoryPrev,
    HistoryNext,
    Left,
    Right,
    WordLeft,
    WordRight,
    Home,
    End,
    Backspace,
    Delete,
    DeleteWordLeft,
}
