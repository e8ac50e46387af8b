/*
 * Immutable record holding a single Enabled flag for the Stt setting.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record SetSttEnabledParams(bool Enabled);
