/*
 * Immutable record holding a single Enabled flag for the Tts setting.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record SetTtsEnabledParams(bool Enabled);
