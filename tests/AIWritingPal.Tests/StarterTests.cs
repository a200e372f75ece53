/*
 * Checks that StarterCatalogue keeps the group order, and that it hides starters the English
 * locale does not show. Also checks the JSON definition built for the page: fields, select
 * options, placeholders, the locked flag and the opts switches.
 */
namespace AIWritingPal.Tests;

/// <summary>Job 15: the starter templates and the form definition the page gets.</summary>
public class StarterTests
{
    [Fact]
    public void CatalogueKeepsGroupOrderAndDropsWhatThisLocaleDoesNotShow()
    {
        Assert.Equal(["work", "school", "personal"], StarterCatalogue.Groups.Select(g => g.Name));
        var all = StarterCatalogue.Groups.SelectMany(g => g.Items).ToList();
        // This starter is not shown in English, so it is dropped from the catalogue.
        Assert.DoesNotContain(all, s => s.Slug == "moments_post");
        Assert.All(StarterCatalogue.Groups, g => Assert.All(g.Items, s => Assert.Equal(g.Name, s.Group)));
        Assert.Contains(all, s => s.Pro);
    }

    [Fact]
    public void DefinitionCarriesFieldsOptionsLockAndOpts()
    {
        var essay = StarterCatalogue.Groups.SelectMany(g => g.Items).Single(s => s.Slug == "essay");
        // Definition copies the locked argument straight into the "locked" field.
        var def = essay.Definition(locked: true);
        Assert.Equal(("essay", "Essay", true), ((string)def["slug"]!, (string)def["title"]!, (bool)def["locked"]!));
        var stance = def["fields"]!.AsArray().Single(f => (string)f!["key"]! == "stance")!;
        Assert.Equal(["For", "Against", "Balanced"], stance["options"]!.AsArray().Select(o => (string)o!));
        // A select field has an empty placeholder and takes its options from the locale.
        Assert.Equal(("Stance", "", true), ((string)stance["label"]!, (string)stance["placeholder"]!, (bool)stance["required"]!));
        var topic = def["fields"]!.AsArray().Single(f => (string)f!["key"]! == "topic")!;
        Assert.Equal("e.g. Should homework be optional?", (string)topic["placeholder"]!);
        // A text field still carries an empty options array.
        Assert.Empty(topic["options"]!.AsArray());
        // The essay starter turns off the tone choice but keeps length and language.
        Assert.Equal((false, true, true), ((bool)def["opts"]!["tone"]!, (bool)def["opts"]!["length"]!, (bool)def["opts"]!["lang"]!));
        Assert.False((bool)essay.Definition(false)["locked"]!);
    }
}
