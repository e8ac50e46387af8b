/*
 * Record with no members, so any two instances compare equal.
 */
namespace CyvaZa.Voice.Protocol;

public sealed record GetStatusParams;
