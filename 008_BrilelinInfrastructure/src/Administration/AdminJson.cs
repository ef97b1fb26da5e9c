using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

internal static class AdminJson
{
    /// <summary>
    /// A JSON string comes back without quotes. Any other node gives its JSON text, and a null node
    /// gives "".
    /// </summary>
    public static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
}
