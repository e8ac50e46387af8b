namespace CyvaZa.Voice;

/// <summary>
/// Represents the current activity state of the voice system.
/// </summary>
public enum VoiceActivity
{
    /// <summary>Not doing anything.</summary>
    Idle,

    /// <summary>Capturing microphone audio.</summary>
    Recording,

    /// <summary>Converting speech to text.</summary>
    Transcribing,

    /// <summary>Cleaning up transcription (filler removal, punctuation).</summary>
    Normalizing,

    /// <summary>Converting text to speech audio.</summary>
    Synthesizing,

    /// <summary>Outputting TTS audio.</summary>
    Speaking,

    /// <summary>
    /// Speech held by the daemon while a modal has the user's attention; Esc stops it like
    /// Speaking.
    /// </summary>
    PausedForModal
}
