/*
 * Checks that every command id in CommandTable, and every id on every surface, matches a case
 * label in AppModel.Run. The labels are found by scanning AppModel.cs as text. The tests also
 * cover how a surface list drops ids and separators, and how shortcut keys are shown.
 */
using System.Text.RegularExpressions;

namespace AIWritingPal.Tests;

/// <summary>Jobs 5-6: the command set behind the palette, menus, shortcuts and the page's keys.</summary>
public class CommandTests
{
    /// <summary>The ids AppModel.Run's switch handles, read from its source.</summary>
    private static HashSet<string> RunIds()
    {
        // Walks up from the test output folder until it finds a folder containing src/AppModel.cs.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "src", "AppModel.cs"))) dir = dir.Parent;
        var source = File.ReadAllText(Path.Combine(dir.FullName, "src", "AppModel.cs"));
        // Slices the source between the Run and Pencil signatures; if either signature text
        // changes, IndexOf gives -1 and the range throws.
        var run = source[source.IndexOf("public void Run(string id)")..source.IndexOf("public void Pencil()")];
        // Captures case labels made of lowercase letters, digits, dots and underscores.
        return Regex.Matches(run, "case \"([a-z_.0-9]+)\":").Select(m => m.Groups[1].Value).ToHashSet();
    }

    [Fact]
    public void EveryCommandAndSurfaceEntryIsOneTheModelRuns()
    {
        var run = RunIds();
        // Sorting both sides makes order irrelevant, but any duplicate id in Commands breaks the
        // match against the set.
        Assert.Equal(run.Order(), CommandTable.Commands.Select(c => c.Id).Order());
        var s = CommandTable.Surfaces;
        var listed = new[] { s.File, s.Format, s.Pencil, s.Write, s.View, s.Help, s.Title, s.Share, s.More, s.Palette, s.Keys, s.Context }.SelectMany(x => x);
        // "-" marks a separator and is the only entry allowed that is not a command.
        Assert.All(listed, id => Assert.True(id == "-" || run.Contains(id), id));
        Assert.All(new[] { s.File, s.Palette, s.Keys, s.Context, s.Title }, surface => Assert.NotEmpty(surface));
        Assert.Equal("Ctrl+K", CommandTable.Get("doc.search")!.KeysDisplay);
    }

    [Fact]
    public void SurfacesDropOtherLocalesCommandsAndStraySeparators()
    {
        // Dropping share.copy_wechat (not shown in English) leaves - - doc.new - - - doc.pin -;
        // trimming the ends and collapsing runs of separators gives doc.new - doc.pin.
        var json = Setup.J("""{"x":["-","share.copy_wechat","-","doc.new","-","-","share.copy_wechat","doc.pin","-","share.copy_wechat"]}""");
        Assert.Equal(["doc.new", "-", "doc.pin"], CommandTable.List(json, "x"));
        Assert.Empty(CommandTable.List(json, "missing"));
        Assert.DoesNotContain("share.copy_wechat", CommandTable.Surfaces.Share);
    }

    [Fact]
    public void ShortcutsShowModifiersInOrder()
    {
        // Modifiers are shown in the fixed order Ctrl, Alt, Shift whatever the input order, and
        // "mod" is shown as Ctrl.
        Assert.Equal("Ctrl+Alt+Shift+Enter", new Cmd { Keys = "shift+alt+mod+enter" }.KeysDisplay);
        Assert.Equal("Ctrl+,", new Cmd { Keys = "ctrl+," }.KeysDisplay);
        Assert.Equal("F11", new Cmd { Keys = "f11" }.KeysDisplay);
        // "meta" is dropped from the display, and "esc" is shown as Esc.
        Assert.Equal("Esc", new Cmd { Keys = "meta+esc" }.KeysDisplay);
        // A KeysText that is set, even to "", replaces the text built from Keys.
        Assert.Equal("", new Cmd { Keys = "mod+k", KeysText = "" }.KeysDisplay);
        Assert.Equal("", new Cmd().KeysDisplay);
    }
}
