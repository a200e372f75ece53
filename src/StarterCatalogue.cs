/*
 * Builds the starter catalogue once, when Groups is initialised. Load parses starters.json and
 * keeps starters whose locales list is absent or contains L10n.Locale and whose except list is
 * absent or lacks it. It then arranges them under the names in the groups array, in that order,
 * and starters whose group is not listed are left out. On any exception the message is logged and
 * Groups keeps what was added so far, usually nothing.
 */
namespace AIWritingPal;

/// <summary>
/// starters.json, read once and filtered to this locale -- groups that end up
/// with no starters are dropped.
/// </summary>
public static class StarterCatalogue
{
    public static readonly List<(string Name, List<Starter> Items)> Groups = Load();

    private static List<(string, List<Starter>)> Load()
    {
        var g = new List<(string, List<Starter>)>();
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", "starters.json")));
            List<Starter> all = new();
            foreach (var s in json.RootElement.GetProperty("starters").EnumerateArray())
                all.Add(new Starter
                {
                    Slug = Json.Str(s, "slug") ?? "",
                    Group = Json.Str(s, "group") ?? "",
                    Pro = Json.Flag(s, "pro"),
                    Locales = Strings(s, "locales"),
                    Except = Strings(s, "except"),
                    Opts = Strings(s, "opts") ?? Array.Empty<string>(),
                    Fields = Json.Obj(s, "fields") is { } f
                        ? f.EnumerateArray().Select(field => new Starter.Field(
                            Json.Str(field, "key") ?? "", Json.Str(field, "type") ?? "text", Json.Flag(field, "required"))).ToList()
                        : new List<Starter.Field>(),
                });

            // Example: locales ["en","es"] hides a starter in ja, while no locales list with
            // except ["zh"] shows it everywhere but zh.
            var visible = all.Where(s => (s.Locales is null || s.Locales.Contains(L10n.Locale))
                                         && (s.Except is null || !s.Except.Contains(L10n.Locale))).ToList();
            foreach (var name in Strings(json.RootElement, "groups") ?? Array.Empty<string>())
            {
                var items = visible.Where(s => s.Group == name).ToList();
                // A name listed twice in groups is added twice.
                if (items.Count > 0) g.Add((name, items));
            }
        }
        catch (Exception e) { Timing.Log("starters.json: " + e.Message); }
        return g;
    }

    internal static string[]? Strings(System.Text.Json.JsonElement e, string name) =>
        Json.Obj(e, name) is { ValueKind: System.Text.Json.JsonValueKind.Array } a ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : null;
}
