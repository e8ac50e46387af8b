using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// File-system capability bits advertised by a client.
/// </summary>
/// <param name="ReadTextFile">Whether the client handles fs/read_text_file.</param>
/// <param name="WriteTextFile">Whether the client handles fs/write_text_file.</param>
public sealed record FsCapabilities(
    [property: JsonPropertyName("readTextFile")] bool ReadTextFile = false,
    [property: JsonPropertyName("writeTextFile")] bool WriteTextFile = false);
