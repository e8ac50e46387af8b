namespace CyvaZa.Core.Tools;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(Dictionary<string, object>))]
public sealed partial class ToolJsonContext : JsonSerializerContext
{
}
