using CyvaZa.Core.Permissions;
using CyvaZa.Voice;

namespace CyvaZa.Tui.Input;

/// <summary>
/// Snapshot the status bar renders from, rebuilt on every frame so <see cref="StatusBar"/> stays a
/// pure function of it. <see cref="TokenText"/> and <see cref="SessionShortId"/> may be null, and
/// then their segments are left out.
/// </summary>
public sealed record StatusBarState(
    bool AgentIsRunning,
    DateTime RunningStartedAt,
    PermissionMode Mode,
    string Model,
    string CostText,
    string? TokenText,
    string? SessionShortId,
    int QueuedCount,
    VoiceActivity VoiceActivity,
    bool TtsAutoMode,
    int PendingAttachments,
    string? ModalTitle);
