/*
 * Tests L10n: filling placeholders, choosing plural forms, relative times, and agreement between
 * locale files. For languages other than English, a second copy of the assembly is loaded into a
 * collectible AssemblyLoadContext with AWP_LANG changed. That copy has its own static state, and
 * Setup.Init skips that copy, so the forced language holds. The locale test builds the keys that
 * commands.json and starters.json need, then requires every locale to have the same keys and
 * placeholder sets as en.json.
 */
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIWritingPal.Tests;

/// <summary>The app's strings (every job shows them) and the locale files.</summary>
public class StringsTests
{
    /// <summary>
    /// The locale files are read from the copy beside the test output.
    /// </summary>
    private static readonly string I18n = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n");
    private static JsonObject File(string name) => (JsonObject)JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(I18n, name)))!;

    [Fact]
    public void CountsPickTheirFormAndPlaceholdersAreFilled()
    {
        Assert.Equal("en", L10n.Locale);
        // The count picks the singular or plural form and is written with group separators, so
        // 12345 shows as "12,345".
        Assert.Equal("1 word", L10n.T("editor.words", null, 1));
        Assert.Equal("12,345 words", L10n.T("editor.words", null, 12345));
        Assert.Equal("0 words", L10n.T("editor.words", null, 0));
        Assert.Equal("Sign out of ada@example.com?", L10n.T("mac.account.signout_confirm", "email", "ada@example.com"));
        // Named values fill {size} and the count fills the count form.
        Assert.Equal("3 drafts · 2 KB", L10n.T("mac.sync.data", new Dictionary<string, string> { ["size"] = "2 KB" }, 3));
        // An unknown key comes back unchanged.
        Assert.Equal("no.such.key", L10n.T("no.such.key"));
        Assert.Equal("Open AIWritingPal", L10n.Dict["mac.tray.open"]);
    }

    [Fact]
    public void ChineseAndJapaneseAlwaysTakeTheOtherForm()
    {
        // Touching Locale first makes the default copy settle on "en" before AWP_LANG is changed
        // below.
        _ = L10n.Locale;
        foreach (var (code, want) in new[] { ("zh", "other 1"), ("ja", "other 1"), ("es", "one 1") })
        {
            // A second copy of the strings, loaded with this language forced.
            Environment.SetEnvironmentVariable("AWP_LANG", code);
            var context = new AssemblyLoadContext(code, isCollectible: true);
            try
            {
                var l10n = context.LoadFromAssemblyPath(typeof(L10n).Assembly.Location).GetType(typeof(L10n).FullName!)!;
                // Reflection is needed because this copy's types differ from the test's own L10n.
                var t = l10n.GetMethod("T", [typeof(string), typeof(IDictionary<string, string>), typeof(int?)])!;
                var dict = (Dictionary<string, string>)l10n.GetField("Dict")!.GetValue(null)!;
                (dict["probe.one"], dict["probe.other"]) = ("one {count}", "other {count}");
                // zh and ja take "other" even for 1, while es takes "one".
                Assert.Equal(want, t.Invoke(null, ["probe", null, 1]));
            }
            finally { Environment.SetEnvironmentVariable("AWP_LANG", "en"); context.Unload(); }
        }
    }

    [Fact]
    public void TimesReadAsAgoThenAsDates()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.Equal("Just now", L10n.When(now - 10));
        // 50 seconds already reads as 1 minute; 90000 seconds (25 hours) reads as 1 day.
        Assert.Equal("1 min. ago", L10n.When(now - 50));
        Assert.Equal("2 hr. ago", L10n.When(now - 7200));
        Assert.Equal("1 day ago", L10n.When(now - 90000));
        var old = new DateTimeOffset(2020, 3, 4, 12, 0, 0, TimeSpan.Zero);
        // Older times show a date in local time, so the expected text is built from LocalDateTime.
        Assert.Equal(old.LocalDateTime.ToString("MMM d, yyyy", L10n.Culture), L10n.When(old.ToUnixTimeSeconds()));
    }

    [Fact]
    public void EveryLocaleHoldsEveryKeyWithTheSamePlaceholders()
    {
        var en = File("en.json");
        var named = new List<string>();
        var commands = File("commands.json");
        foreach (var c in commands["commands"]!.AsArray())
        {
            named.Add((string)c!["label"]!);
            // A command's optional alt label must exist too.
            if (c["alt"] is { } alt) named.Add((string)alt!);
        }
        var starters = File("starters.json");
        named.AddRange(starters["groups"]!.AsArray().Select(g => "starter.group." + g));
        foreach (var s in starters["starters"]!.AsArray())
        {
            var id = "tpl." + s!["slug"];
            named.AddRange([id + ".title", id + ".about"]);
            foreach (var f in s["fields"]!.AsArray())
                named.AddRange([id + "." + f!["key"], id + "." + f["key"] + ((string)f["type"]! == "select" ? ".options" : ".ph")]);
        }
        Assert.All(named, k => Assert.True(en.ContainsKey(k), k));
        // Placeholder names are sorted, so order may differ between locales but each name must
        // appear the same number of times.
        var marks = (string s) => Regex.Matches(s, @"\{\w+\}").Select(m => m.Value).Order();
        foreach (var code in L10n.All.Select(l => l.code))
        {
            var other = File(code + ".json");
            // Each locale must hold exactly en.json's keys, no more and no fewer.
            Assert.Equal(en.Select(kv => kv.Key).Order(), other.Select(kv => kv.Key).Order());
            foreach (var (key, value) in en)
                Assert.True(marks((string)value!).SequenceEqual(marks((string)other[key]!)), $"{code}: {key}");
        }
    }
}
