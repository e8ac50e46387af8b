/*
 * Immutable record of a daemon version string plus Stt and Tts availability flags.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record ConnectResult(string DaemonVersion, bool SttAvailable, bool TtsAvailable);
