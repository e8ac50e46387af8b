/*
 * Immutable record holding a single Enabled flag for Tts auto mode.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record SetTtsAutoModeParams(bool Enabled);
