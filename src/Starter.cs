/*
 * Holds one starter template as StarterCatalogue reads it from starters.json, and turns it into a
 * form description. Title, About, field labels, placeholders and select options are all looked up
 * through L10n.T under keys beginning tpl.<slug>, so they follow the current locale, and L10n.T
 * returns the key itself when no string exists.
 */
using System.Text.Json.Nodes;

namespace AIWritingPal;

/// <summary>
/// A starter template: its slug, group and the fields its form asks for.
/// </summary>
public sealed class Starter
{
    public string Slug { get; init; } = "";
    public string Group { get; init; } = "";
    public bool Pro { get; init; }
    public sealed record Field(string Key, string Type, bool Required);
    public List<Field> Fields { get; init; } = new();
    /// <summary>
    /// Null when starters.json gives no list; StarterCatalogue's filter treats null as no locale
    /// restriction.
    /// </summary>
    public string[] Locales { get; init; } = null!;
    public string[] Except { get; init; } = null!;
    public string[] Opts { get; init; } = Array.Empty<string>();

    /// <summary>Its texts, from L10n.</summary>
    public string Title => L10n.T($"tpl.{Slug}.title");
    public string About => L10n.T($"tpl.{Slug}.about");

    public JsonObject Definition(bool locked)
    {
        var prefix = $"tpl.{Slug}";
        JsonArray fields = new();
        foreach (var f in Fields)
        {
            JsonArray options = new();
            // Select options come from one comma-separated string: "Formal, Casual,," yields
            // Formal and Casual, with blanks dropped after trimming.
            if (f.Type == "select")
                foreach (var o in L10n.T($"{prefix}.{f.Key}.options").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                    options.Add(o);
            fields.Add(new JsonObject
            {
                ["key"] = f.Key,
                ["type"] = f.Type,
                ["required"] = f.Required,
                ["label"] = L10n.T($"{prefix}.{f.Key}"),
                ["placeholder"] = f.Type == "select" ? "" : L10n.T($"{prefix}.{f.Key}.ph"),
                ["options"] = options,
            });
        }
        return new JsonObject
        {
            ["slug"] = Slug,
            ["title"] = Title,
            ["about"] = About,
            ["locked"] = locked,
            ["fields"] = fields,
            ["opts"] = new JsonObject
            {
                ["tone"] = Opts.Contains("tone"),
                ["length"] = Opts.Contains("length"),
                ["lang"] = Opts.Contains("lang"),
            },
        };
    }
}
