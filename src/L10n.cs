using System.Globalization;
using System.Text.Json.Nodes;

namespace AIWritingPal;

/// <summary>
/// The app's strings, read from Assets/i18n/&lt;locale&gt;.json.
/// </summary>
public static class L10n
{
    public static readonly (string code, string name)[] All =
    {
        ("en", "English"),
        ("zh", "简体中文"),
        ("ja", "日本語"),
        ("es", "Español"),
    };

    public static readonly string Locale;
    public static readonly CultureInfo Culture;
    public static readonly Dictionary<string, string> Dict;

    static L10n()
    {
        var forced = Environment.GetEnvironmentVariable("AWP_LANG");
        // AWP_LANG wins only when it names one of ours; otherwise the saved pick, then the current
        // UI culture, then English.
        Locale = forced is { Length: > 0 } && All.Any(l => l.code == forced)
            ? forced
            : Choice ?? CodeFor(CultureInfo.CurrentUICulture.Name) ?? "en";
        // Culture needs a region for Chinese; the other codes are used as culture names directly.
        Culture = CultureInfo.GetCultureInfo(Locale == "zh" ? "zh-CN" : Locale);
        // Dict must load after Locale is set, since the file name comes from it.
        Dict = LoadDict();
    }

    /// <summary>The user's explicit pick, if any -- absent means "follow the system".</summary>
    public static string? Choice =>
        Defaults.String("language") is { } code && All.Any(l => l.code == code) ? code : null;

    /// <summary>What the system says, ignoring any pick.</summary>
    public static string System =>
        CodeFor(CultureInfo.InstalledUICulture.Name, CultureInfo.CurrentUICulture.Name) ?? "en";

    /// <summary>The locale as a language tag -- Chinese is zh-CN.</summary>
    public static string Lang => Locale == "zh" ? "zh-CN" : Locale;

    /// <summary>
    /// The whole dictionary as one JSON object.
    /// </summary>
    public static string Raw => Json.Text(Dict);

    /// <summary>This locale's strings; every win.* key is also served as mac.*.</summary>
    private static Dictionary<string, string> LoadDict()
    {
        // Ordinal comparison makes keys case-sensitive.
        Dictionary<string, string> d = new(StringComparer.Ordinal);
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", Locale + ".json")));
            // Only top-level string values are kept; nested objects, numbers and arrays are
            // skipped.
            if (root is JsonObject o)
                foreach (var (key, node) in o)
                    if (node is JsonValue v && v.TryGetValue<string>(out var text))
                        d[key] = text;
        }
        catch (Exception e) { Timing.Log("i18n missing: " + e.Message); }

        // The list is copied first because adding keys while enumerating the dictionary would
        // throw.
        foreach (var k in d.Keys.Where(k => k.StartsWith("win.", StringComparison.Ordinal)).ToList())
            d["mac." + k[4..]] = d[k];
        return d;
    }

    /// <summary>A language's own name, or the code itself if it is not one of ours.</summary>
    public static string Name(string code) =>
        All.FirstOrDefault(l => l.code == code).name ?? code;

    /// Records the pick.
    public static void Set(string code) => Defaults.Set("language", code);

    /// <summary>The first of our languages that one of the culture names starts with.</summary>
    private static string? CodeFor(params string[] names)
    {
        foreach (var name in names)
        {
            var low = name.ToLowerInvariant();
            foreach (var l in All)
                if (low.StartsWith(l.code, StringComparison.Ordinal)) return l.code;
        }
        return null;
    }

    /// <summary>
    /// Looks up an app-string key, optionally interpolating {placeholders} and
    /// a counted form.
    /// </summary>
    public static string T(string key, IDictionary<string, string>? vars = null, int? count = null)
    {
        string? value = null;

        // Counted strings pick the key's .one or .other form; Chinese and
        // Japanese always take .other.
        var v = vars == null ? null : new Dictionary<string, string>(vars);
        // With a count, .one is used only for exactly 1 outside Chinese and Japanese; if that form
        // is absent, .other is tried.
        if (count is int n)
        {
            var form = Locale is "zh" or "ja" || n != 1 ? "other" : "one";
            // Count is added with TryAdd, so a caller's own {count} value is not overwritten.
            if (!Dict.TryGetValue($"{key}.{form}", out value)) Dict.TryGetValue($"{key}.other", out value);
            (v ??= new()).TryAdd("count", Num(n));
        }

        // An unknown key returns the key itself, so missing translations stay visible.
        var text = value ?? (Dict.TryGetValue(key, out var plain) ? plain : key);
        if (v is not null)
            foreach (var (name, val) in v)
                text = text.Replace("{" + name + "}", val);
        return text;
    }

    public static string T(string key, string name, string value) =>
        T(key, new Dictionary<string, string> { [name] = value });

    /// <summary>
    /// Grouped digits without decimals in the locale's culture, for example 12345 as "12,345" in
    /// English.
    /// </summary>
    public static string Num(int n) => n.ToString("N0", Culture);

    /// <summary>
    /// How long ago a unix time was: "just now", then minutes, hours or days
    /// with each locale's own suffixes for two days, then the date in the
    /// locale's form (with the year only when it is not this one).
    /// </summary>
    public static string When(double unix)
    {
        // The input is in seconds; fractional seconds are kept to the millisecond.
        var when = DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime;
        // A time in the future gives a negative difference and so reads as just now.
        double s = (DateTime.Now - when).TotalSeconds;
        if (s < 45) return T("app.time.just_now");
        if (s < 2 * 86400)
        {
            // Minutes never show zero: 50 seconds gives 1 minute; 7,200 seconds gives 2 hours;
            // 90,000 seconds gives 1 day.
            var (span, unit) = s < 3600 ? ((int)Math.Max(1, s / 60), "minute")
                : s < 86400 ? ((int)(s / 3600), "hour")
                : ((int)(s / 86400), "day");
            return Locale switch
            {
                "zh" => $"{span}{(unit == "minute" ? " 分钟" : unit == "hour" ? " 小时" : " 天")}前",
                "ja" => $"{span}{(unit == "minute" ? " 分" : unit == "hour" ? " 時間" : " 日")}前",
                "es" => $"hace {span}{(unit == "minute" ? " min" : unit == "hour" ? " h" : span == 1 ? " día" : " días")}",
                _ => $"{span}{(unit == "minute" ? " min. ago" : unit == "hour" ? " hr. ago" : span == 1 ? " day ago" : " days ago")}",
            };
        }
        // The year is shown only when it differs from the current one.
        var y = when.Year == DateTime.Now.Year;
        return Locale switch
        {
            "zh" or "ja" => when.ToString(y ? "M月d日" : "yyyy年M月d日", Culture),
            "es" => when.ToString(y ? "d MMM" : "d MMM yyyy", Culture),
            _ => when.ToString(y ? "MMM d" : "MMM d, yyyy", Culture),
        };
    }
}
