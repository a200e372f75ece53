using System.Text.Json.Nodes;

namespace AIWritingPal;

/// <summary>
/// The writing-page display preferences: white theme, serif font, medium size, medium page
/// width and blank-line paragraphs by default. Typewriter mode: off/focus/always.
/// Kept in the defaults under the "prefs" key.
/// </summary>
public sealed record Prefs
{
    public string Theme { get; init; } = "white";
    public string Font { get; init; } = "serif";
    public string Size { get; init; } = "m";
    public string Width { get; init; } = "m";
    public string Para { get; init; } = "space";
    public string TypewriterMode { get; init; } = "focus";
    public bool FocusParagraph { get; init; }
    public bool ShowAuthorship { get; init; }

    /// <summary>The <c>{theme,font,size,width,para,typewriter_mode,typewriter,focus_paragraph,show_authorship}</c>
    /// object for the web side; the boolean typewriter key is derived from the mode (meaning always).</summary>
    public JsonObject ForWeb => new()
    {
        ["theme"] = Theme, ["font"] = Font, ["size"] = Size, ["width"] = Width, ["para"] = Para,
        ["typewriter_mode"] = TypewriterMode, ["typewriter"] = TypewriterMode == "always",
        ["focus_paragraph"] = FocusParagraph, ["show_authorship"] = ShowAuthorship,
    };

    /// <summary>Another object's values applied over these where they look sane.</summary>
    public Prefs Merging(JsonObject web)
    {
        // A value is taken only when it is a JSON string from the allowed list. A missing key,
        // another type or an unknown word keeps the current value.
        static string V(string key, string current, string[] allowed, JsonObject o)
            => o[key] is JsonValue v && v.TryGetValue<string>(out var s) && allowed.Contains(s) ? s : current;

        // A booleans-only counterpart: any non-boolean value, including a string like "true",
        // keeps the current value.
        static bool B(string key, bool current, JsonObject o)
            => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : current;

        return this with
        {
            Theme = V("theme", Theme, ["white", "warm", "ink", "system"], web),
            Font = V("font", Font, ["serif", "sans", "mono"], web),
            Size = V("size", Size, ["s", "m", "l"], web),
            Width = V("width", Width, ["s", "m", "l"], web),
            Para = V("para", Para, ["space", "indent"], web),
            TypewriterMode = V("typewriter_mode", TypewriterMode, ["off", "focus", "always"], web),
            FocusParagraph = B("focus_paragraph", FocusParagraph, web),
            ShowAuthorship = B("show_authorship", ShowAuthorship, web),
        };
    }

    /// <summary>The keys whose values differ from <paramref name="old" />'s, leaving out the
    /// derived typewriter flag.</summary>
    public JsonObject Changes(Prefs old)
    {
        var now = ForWeb;
        var then = old.ForWeb;
        var changes = new JsonObject();
        // Values are compared by their JSON text. "typewriter" is skipped because it only mirrors
        // typewriter_mode.
        foreach (var (key, value) in now)
            if (key != "typewriter" && value?.ToJsonString() != then[key]?.ToJsonString())
                changes[key] = value?.DeepClone();
        return changes;
    }

    /// <summary>
    /// The stored object is merged over the defaults, so bad or missing keys fall back to them. A
    /// stored non-object or no entry at all gives plain defaults.
    /// </summary>
    public static Prefs Load() => Defaults.Node("prefs") is JsonObject o ? new Prefs().Merging(o) : new();

    public void Save() => Defaults.SetNode("prefs", ForWeb);
}
