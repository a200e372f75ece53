/*
 * Checks that Prefs.Merging takes only recognised values of the right JSON type, that Changes
 * names only the fields that differ, and that Save and Load round-trip through Defaults.
 */
using System.Text.Json.Nodes;

namespace AIWritingPal.Tests;

/// <summary>Job 14: the writing preferences.</summary>
public class PrefsTests
{
    [Fact]
    public void MergingTakesOnlyAllowedValues()
    {
        // "comic", size 1 and the string "true" are rejected, so those fields keep their defaults.
        var p = new Prefs().Merging(new JsonObject
        {
            ["theme"] = "ink", ["font"] = "comic", ["size"] = 1, ["width"] = "l",
            ["focus_paragraph"] = "true", ["show_authorship"] = true, ["typewriter_mode"] = "always",
        });
        Assert.Equal(new Prefs { Theme = "ink", Width = "l", ShowAuthorship = true, TypewriterMode = "always" }, p);
        // ForWeb sets the derived typewriter flag from the "always" mode.
        Assert.True((bool)p.ForWeb["typewriter"]!);
    }

    [Fact]
    public void ChangesNameOnlyWhatDifferedAndNeverTheDerivedFlag()
    {
        var changes = (new Prefs() with { TypewriterMode = "always", Font = "sans" }).Changes(new Prefs());
        // The derived typewriter flag never appears among the changes, only font and
        // typewriter_mode.
        Assert.Equal(["font", "typewriter_mode"], changes.Select(c => c.Key).Order());
        Assert.Empty(new Prefs().Changes(new Prefs()));
    }

    [Fact]
    public void SavedPrefsComeBackAndABadEntryGivesDefaults()
    {
        var mine = new Prefs { Theme = "warm", Para = "indent", FocusParagraph = true };
        mine.Save();
        Assert.Equal(mine, Prefs.Load());
        // Storing an array where an object is expected makes Load fall back to defaults.
        Defaults.SetNode("prefs", new JsonArray());
        Assert.Equal(new Prefs(), Prefs.Load());
    }
}
