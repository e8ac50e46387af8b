/*
 * Features a client supports; both members default to null, leaving fs and terminal support
 * unstated.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

public sealed record ClientCapabilities(
    [property: JsonPropertyName("fs")]
    FsCapabilities? Fs = null,

    [property: JsonPropertyName("terminal")]
    bool? Terminal = null);
