namespace CyvaZa.Tui.Dispatch;

/// <summary>
/// What a Ctrl+C press did, as decided by <see cref="AgentRunController.HandleCtrlC"/>; the app
/// only writes out the matching message.
/// </summary>
public enum CtrlCAction
{
    /// <summary>Cancelled the run; queued inputs run next, so exit is not armed.</summary>
    CancelRunQueued,
    /// <summary>Cancelled the run with nothing queued; a second press within 2 s exits.</summary>
    CancelRunIdle,
    /// <summary>Idle press that starts the 2 s exit window.</summary>
    ArmExit,
    /// <summary>Second press inside the window: the app exits.</summary>
    Exit,
}
