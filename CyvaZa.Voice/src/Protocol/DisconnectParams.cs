/*
 * Immutable record carrying just the ClientId string; equality compares that value.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record DisconnectParams(string ClientId);
