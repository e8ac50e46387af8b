// ACP-AGENT-SPEC: §2.2 Client-advertised fs/* capabilities.

using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// File-system capability bits advertised by a client. §2.2.
/// </summary>
/// <param name="ReadTextFile">Whether the client handles fs/read_text_file. §2.2.</param>
/// <param name="WriteTextFile">Whether the client handles fs/write_text_file. §2.2.</param>
public sealed record FsCapabilities(
    [property: JsonPropertyName("readTextFile")] bool ReadTextFile = false,
    [property: JsonPropertyName("writeTextFile")] bool WriteTextFile = false);
