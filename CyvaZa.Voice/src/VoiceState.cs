namespace CyvaZa.Voice;

/// <summary>
/// The activity and auto-speak setting shared by the local STT and TTS engines and the TUI. The
/// engines change it from background threads while the UI reads it, so writes are serialized under
/// a lock and the change event is raised outside it, so a handler may read or set the state again.
/// </summary>
public sealed class VoiceState
{
    private readonly object _lock = new();
    private VoiceActivity _activity = VoiceActivity.Idle;
    private volatile bool _tts_auto_mode;

    /// <summary>Raised only when the activity really changes, so repeated sets cause no redraws.</summary>
    public event Action<VoiceActivity>? OnActivityChanged;

    public VoiceActivity Activity
    {
        get { lock (_lock) { return _activity; } }
    }

    /// <summary>Whether a completed turn is read aloud without being asked.</summary>
    public bool TtsAutoMode => _tts_auto_mode;

    public void SetActivity(VoiceActivity activity)
    {
        lock (_lock)
        {
            if (_activity == activity)
                return;
            _activity = activity;
        }
        OnActivityChanged?.Invoke(activity);
    }

    public void SetAutoMode(bool enabled) => _tts_auto_mode = enabled;
}
