using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core;

/// <summary>
/// Typed reads of one member of a JSON object. A null receiver, a missing member and a member of
/// another JSON type all read as null.
/// </summary>
public static class JsonExtensions
{
    private static JsonValue? Member(JsonNode? node, string key) =>
        node is JsonObject o && o.TryGetPropertyValue(key, out var v) ? v as JsonValue : null;

    private static string? Number(JsonNode? node, string key) =>
        Member(node, key) is { } v && v.GetValueKind() == JsonValueKind.Number ? v.ToJsonString() : null;

    public static string? Str(this JsonNode? node, string key) =>
        Member(node, key) is { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static int? Int(this JsonNode? node, string key) =>
        int.TryParse(Number(node, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    public static long? Long(this JsonNode? node, string key) =>
        long.TryParse(Number(node, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;

    public static double? Dbl(this JsonNode? node, string key) =>
        double.TryParse(Number(node, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static bool? Bool(this JsonNode? node, string key) => Member(node, key)?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    public static JsonObject? Obj(this JsonNode? node, string key) => (node as JsonObject)?[key] as JsonObject;

    public static JsonArray? Arr(this JsonNode? node, string key) => (node as JsonObject)?[key] as JsonArray;

    /// <summary>The object elements of an array; other elements are passed over.</summary>
    public static IEnumerable<JsonObject> Objects(this JsonArray? array) =>
        array?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
}
