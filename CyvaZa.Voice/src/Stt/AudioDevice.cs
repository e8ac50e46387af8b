namespace CyvaZa.Voice.Stt;

/// <summary>A discovered audio input device.</summary>
public sealed record AudioDevice(string Name, string Identifier);
