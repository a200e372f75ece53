using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIWritingPal;

// A small JSON settings store kept in the app's data folder.
public static class Defaults
{
    // Set at launch from the environment. Verification runs name a disposable
    // value so they can neither read nor overwrite the data a real user keeps.
    // Null in normal operation.
    public static readonly string? TestSet = NonEmpty(Environment.GetEnvironmentVariable("AWP_DATA_DIR"));

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    // Everything this app keeps on disk lives in one folder, so it can be found,
    // copied and deleted in one place.
    public static readonly string DataDir = MakeDataDir();

    private static string MakeDataDir()
    {
        // A test run gets its own sibling folder, for example "AIWritingPalData-run1".
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            TestSet is null ? "AIWritingPalData" : "AIWritingPalData-" + TestSet);
        // Created eagerly so the settings file and the log can be written without checking first.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static readonly string FilePath = Path.Combine(DataDir, "settings.json");

    private static JsonObject _values = Load();

    private static JsonObject Load()
    {
        try
        {
            // Valid JSON that is not an object, such as an array, also yields empty settings.
            if (File.Exists(FilePath)) return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
        }
        catch { /* a damaged file is treated as empty rather than failing start-up */ }
        return new JsonObject();
    }

    private static void Save()
    {
        try
        {
            // Written to a temporary file and swapped in, so a crash mid-write cannot
            // leave the settings half-written.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, _values.ToJsonString());
            // Replacing in one move means readers see either the old file or the whole new one.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* losing a setting is not worth crashing over */ }
    }

    /// <summary>
    /// A stored value of the wrong type reads as null, just like a missing key.
    /// </summary>
    public static string? String(string key) => _values[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static bool? Bool(string key)     => _values[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    public static double? Number(string key) => _values[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    /// <summary>
    /// A copy is returned so callers cannot change the stored tree without Set, which would skip
    /// saving.
    /// </summary>
    public static JsonNode? Node(string key) => _values[key]?.DeepClone();

    /// <summary>
    /// Setting null deletes the key instead of storing a JSON null.
    /// </summary>
    public static void Set(string key, string? value) { if (value is null) _values.Remove(key); else _values[key] = value; Save(); }
    public static void Set(string key, bool value)     { _values[key] = value; Save(); }
    public static void Set(string key, double value)   { _values[key] = value; Save(); }
    /// <summary>
    /// Cloned because a node can belong to only one parent, and the caller may keep using its own.
    /// </summary>
    public static void SetNode(string key, JsonNode? value) { if (value is null) _values.Remove(key); else _values[key] = value.DeepClone(); Save(); }
    /// <summary>
    /// Saves only when the key actually existed.
    /// </summary>
    public static void Remove(string key) { if (_values.Remove(key)) Save(); }
}
