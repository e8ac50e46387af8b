/*
 * Holds a voice error message and an integer refresh-request flag.
 */
namespace CyvaZa.Tui;

internal sealed class SpectreAppState
{
    public string? VoiceErrorMessage;
    public int RefreshRequestedFlag;
}
