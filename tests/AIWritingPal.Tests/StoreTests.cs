/*
 * Runs Store against a fresh SQLite file per test, saving drafts through Setup.Write just as the
 * page does. Covers listing, the raw record, update stamps and y_seq, search, trash and archive
 * flags, search snippets and excerpts.
 */
namespace AIWritingPal.Tests;

/// <summary>Jobs 2-4 and 9-10: writing, listing, searching, archiving and trashing drafts.</summary>
public class StoreTests
{
    [Fact]
    public void WrittenDraftIsListedAndReadBack()
    {
        using var s = Setup.NewStore();
        // An unknown uid gives a null record, not an error.
        Assert.Null(s.Record("new1"));
        s.Write("a1", "# Harbour notes\nThe tide came in.", ySeq: 2, snapSeq: 1);
        var row = Assert.Single(s.List());
        Assert.Equal(("a1", "Harbour notes"), (row.Uid, row.Title));
        // The excerpt turns the newline into a space and keeps the heading's "# ".
        Assert.Equal("# Harbour notes The tide came in.", row.Excerpt);
        var rec = s.Record("a1")!;
        Assert.Equal("# Harbour notes\nThe tide came in.", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)rec["y_state"]!)));
        // A draft saved only on this device is not marked as on the server.
        Assert.Equal((2L, 1L, false), ((long)rec["y_seq"]!, (long)rec["snap_seq"]!, (bool)rec["on_server"]!));
    }

    [Fact]
    public void SaveStateMovesUpdatedAtOnlyWhenTouchedAndNeverLowersYSeq()
    {
        using var s = Setup.NewStore();
        var first = s.Write("a1", "one", ySeq: 5);
        // The pauses let UpdatedAt differ between saves.
        Thread.Sleep(5);
        // touch: false keeps UpdatedAt, and ySeq 3 does not lower the stored 5.
        var quiet = s.Write("a1", "two", ySeq: 3, touch: false);
        Assert.Equal(first.UpdatedAt, quiet.UpdatedAt);
        Assert.Equal(5L, (long)s.Record("a1")!["y_seq"]!);
        Thread.Sleep(5);
        Assert.True(s.Write("a1", "three").UpdatedAt > first.UpdatedAt);
        Assert.Equal(first.CreatedAt, s.RowFor("a1")!.CreatedAt);
    }

    [Fact]
    public void DuplicateSaveKeepsJsonForTheRecord()
    {
        using var s = Setup.NewStore();
        // A duplicate is saved with JSON text and a null language.
        var row = s.Save("d1", "Copy", "{\"text\":\"hi\"}", "hi", 1, null!);
        Assert.Equal("Copy", row.Title);
        Assert.Null(row.Lang);
        Assert.Equal("{\"text\":\"hi\"}", (string)s.Record("d1")!["json"]!);
    }

    [Fact]
    public void SearchUsesTrigramsForThreeElementsAndLikeBelow()
    {
        using var s = Setup.NewStore();
        s.Write("a", "save 5% today");
        s.Write("b", "save 50 today");
        s.Write("c", "a_b here");
        s.Write("d", "axb here");
        s.Write("e", "港口的灯光");
        s.Write("q", "say \"hi\" now");
        // % and _ match literally, not as wildcards: "5%" skips "50" and "a_" skips "axb".
        Assert.Equal(["a"], s.Search("5%").Select(h => h.Row.Uid));
        Assert.Equal(["c"], s.Search("a_").Select(h => h.Row.Uid));
        // The two-character CJK query still finds its draft.
        Assert.Equal(["e"], s.Search("灯光").Select(h => h.Row.Uid));
        Assert.Equal(["a", "b"], s.Search("today").Select(h => h.Row.Uid).Order());
        Assert.Empty(s.Search("   "));
        // Quote marks in the query are matched as text.
        Assert.Equal(["q"], s.Search("\"hi\"").Select(h => h.Row.Uid));
    }

    [Fact]
    public void TrashedDraftsAreLeftOutOfSearchAndRestoreBringsThemBack()
    {
        using var s = Setup.NewStore();
        s.Write("a", "the lighthouse keeper");
        // Trashing sets DeletedAt and hides the draft from both long and short searches.
        s.SetMeta("a", "deleted", true, 1);
        Assert.NotNull(s.RowFor("a")!.DeletedAt);
        Assert.Empty(s.Search("lighthouse"));
        Assert.Empty(s.Search("th"));
        // Usage counts no live drafts, though its second value stays above zero.
        Assert.Equal((0, true), (s.Usage().Item1, s.Usage().Item2 > 0));
        s.SetMeta("a", "deleted", false, 2);
        Assert.Null(s.RowFor("a")!.DeletedAt);
        Assert.Single(s.Search("lighthouse"));
        // DeleteForever removes the row entirely, unlike the deleted flag.
        s.DeleteForever("a");
        Assert.Null(s.RowFor("a"));
    }

    [Fact]
    public void ArchiveIsKeptOnTheRow()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetMeta("a", "archived", true, 1);
        Assert.True(s.RowFor("a")!.Archived);
        s.SetMeta("a", "archived", false, 2);
        Assert.False(s.RowFor("a")!.Archived);
    }

    [Fact]
    public void SnippetWindowsTheMatchBetweenMarkers()
    {
        var text = string.Concat(Enumerable.Repeat("word ", 20)) + "Café crème\n" + string.Concat(Enumerable.Repeat("tail ", 20));
        var snip = Store.Snippet("cafe", text);
        Assert.StartsWith("…", snip);
        Assert.EndsWith("…", snip);
        Assert.Contains("\u0002Café\u0003 crème tail", snip);
        // Four words, 20 characters, are kept before the match.
        Assert.Equal("word word word word ", snip[1..snip.IndexOf('\u0002')]);
        Assert.Equal("\u0002short\u0003 text", Store.Snippet("short", "short text"));
        // No match gives an empty string.
        Assert.Equal("", Store.Snippet("absent", "short text"));
    }

    [Fact]
    public void ExcerptFlattensLinesAndCutsAt180Elements()
    {
        // Runs of CR/LF collapse into one space.
        Assert.Equal("a b", Store.MakeExcerpt("a\r\n\r\nb"));
        var emoji = string.Concat(Enumerable.Repeat("👍", 200));
        // The limit counts text elements, so 180 emoji survive even though each is two UTF-16
        // chars.
        Assert.Equal(string.Concat(Enumerable.Repeat("👍", 180)), Store.MakeExcerpt(emoji));
    }
}
