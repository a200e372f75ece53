/*
 * Converts plain .NET values into JSON nodes and text, and reads typed fields from parsed JSON
 * elements, giving null, zero or false instead of throwing when a field is missing or of the wrong
 * kind.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIWritingPal;

// Turns plain values into JSON nodes, and reads fields out of JSON elements.
public static class Json
{
    // Encoder so accented letters and em-dashes stay readable.
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// A node that already has a parent is cloned, since a node can belong to only one parent; a
    /// parentless node is returned as is. Any unlisted type falls back to its ToString text.
    /// </summary>
    public static JsonNode? Node(object? value) => value switch
    {
        null => null,
        JsonNode n => n.Parent == null ? n : n.DeepClone(),
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        double d => JsonValue.Create(d),
        IEnumerable<string> list => new JsonArray(list.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
        IEnumerable<KeyValuePair<string, string>> map => new JsonObject(map.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, JsonValue.Create(kv.Value)))),
        _ => JsonValue.Create(value.ToString()),
    };

    /// <summary>
    /// A null value gives the literal text null.
    /// </summary>
    public static string Text(object? value) => Node(value)?.ToJsonString(Options) ?? "null";

    public static string? Str(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Numbers are read as double and truncated, so 3.9 gives 3; a missing or non-number field
    /// gives 0.
    /// </summary>
    public static int Int(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;
    public static long Long(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : 0;
    /// <summary>
    /// Only a JSON true gives true; the string "true" gives false.
    /// </summary>
    public static bool Flag(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    public static JsonElement? Obj(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    public static byte[]? Base64(this JsonElement e, string name)
    {
        var s = e.Str(name);
        if (s == null) return null;
        // Malformed base64 gives null, the same as a missing field.
        try { return System.Convert.FromBase64String(s); } catch { return null; }
    }
}
