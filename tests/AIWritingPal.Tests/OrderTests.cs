/*
 * PinOrder and FolderOrder choose an integer sort key between two neighbours, where null means an
 * open end. Pin keys count downward (the first argument is the neighbour above) and folder keys
 * count upward. The Store tests show that a row's pin or folder key follows whichever of the flag
 * or the rank was written last. FolderOutbox keeps a field until a send is confirmed with its
 * current clock.
 */
namespace AIWritingPal.Tests;

/// <summary>Jobs 7-8: pin order and folders.</summary>
public class OrderTests
{
    [Fact]
    public void PinOrderFindsRoomBetweenAndAtTheEnds()
    {
        // Midpoint of 10 and 4 gives 7; with no neighbours the third argument, 1000, is returned.
        Assert.Equal(7, PinOrder.Between(10, 4, 1000));
        Assert.Equal(1000, PinOrder.Between(null, null, 1000));
        // With only a lower neighbour at 5000, the key is one more, 5001.
        Assert.Equal(5001, PinOrder.Between(null, 5000, 1000));
        // With nothing below, 61 Steps leaves room for 1 Step, but 60 Steps gives null.
        Assert.Equal(PinOrder.Step, PinOrder.Between(61 * PinOrder.Step, null, 0));
        Assert.Null(PinOrder.Between(60 * PinOrder.Step, null, 0));
        // No integer lies between 5 and 4, so null signals that renumbering is needed.
        Assert.Null(PinOrder.Between(5, 4, 1000));
        // Renumbering counts down by Step from the given top key.
        Assert.Equal([3 * PinOrder.Step + 5, 2 * PinOrder.Step + 5, PinOrder.Step + 5], PinOrder.Renumbered(3, 3 * PinOrder.Step + 5));
        // Here Step does not fit below 10, and the expected second key is 1.
        Assert.Equal([10L, 1L], PinOrder.Renumbered(2, 10));
    }

    [Fact]
    public void FolderOrderCountsUpward()
    {
        // The folder midpoint of 4 and 10 is also 7, with the arguments in ascending order.
        Assert.Equal(7, FolderOrder.Between(4, 10, 1000));
        Assert.Equal(1000, FolderOrder.Between(null, null, 1000));
        Assert.Equal(5001, FolderOrder.Between(5000, null, 1000));
        Assert.Equal(PinOrder.Step, FolderOrder.Between(null, 61 * PinOrder.Step, 0));
        Assert.Null(FolderOrder.Between(null, 60 * PinOrder.Step, 0));
        Assert.Null(FolderOrder.Between(4, 5, 1000));
        var keys = FolderOrder.Renumbered(3, 10 * PinOrder.Step);
        // Folder renumbering ends at the given key and steps down by Step toward the front.
        Assert.Equal([8 * PinOrder.Step, 9 * PinOrder.Step, 10 * PinOrder.Step], keys);
    }

    [Fact]
    public void PinKeyFollowsWhicheverOfPinAndRankWasSetLast()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetMeta("a", "pinned", true, 10);
        Assert.Equal((true, 10L), (s.RowFor("a")!.Pinned, s.RowFor("a")!.PinKey));
        // A rank written at clock 12 replaces the pin key 10 from clock 10.
        s.SetRank("a", 3, 12);
        Assert.Equal(3, s.RowFor("a")!.PinKey);
        s.SetMeta("a", "pinned", true, 5);
        // Pinning again at clock 5 still wins and gives key 13, one past the rank's clock 12.
        Assert.Equal(13, s.RowFor("a")!.PinKey);
    }

    [Fact]
    public void FolderKeyFollowsWhicheverOfFolderAndRankWasSetLast()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetFolder("a", "f1", 20);
        Assert.Equal(("f1", 20L), (s.RowFor("a")!.Folder, s.RowFor("a")!.FolderKey));
        // The rank at clock 1 is taken even though the folder was set at clock 20.
        s.SetFolderRank("a", 4, 1);
        Assert.Equal(4, s.RowFor("a")!.FolderKey);
        s.SetFolder("a", null, 0);
        // Clearing the folder at clock 0 gives key 22, which fits each write being raised one past
        // the last: 21, then 22.
        Assert.Equal((null, 22L), (s.RowFor("a")!.Folder, s.RowFor("a")!.FolderKey));
    }

    [Fact]
    public void FoldersAreWrittenSortedAndQueuedUntilTheirClockIsSent()
    {
        using var s = Setup.NewStore();
        s.WriteFolder("f1", 5, name: "Work", sortKey: 200);
        s.WriteFolder("f2", 5, name: "Home", sortKey: 100);
        s.WriteFolder("f3", 5, name: "Old", sortKey: 50);
        // A later deleted write removes f3 from Folders, which lists the rest by ascending sort
        // key.
        s.WriteFolder("f3", 6, deleted: true);
        Assert.Equal(["Home", "Work"], s.Folders().Select(f => f.Name));
        s.WriteFolder("f1", 9, name: "Work 2");
        var queued = s.FolderOutbox().Where(o => o.uid == "f1").ToList();
        Assert.Contains(queued, o => o is { field: "name", text: "Work 2", clock: 9 });
        // Confirming the older clock 5 leaves the clock-9 name queued; only the current clock
        // clears it.
        s.FolderSent("f1", "name", 5);
        Assert.Contains(s.FolderOutbox(), o => o is { uid: "f1", field: "name", clock: 9 });
        s.FolderSent("f1", "name", 9);
        Assert.DoesNotContain(s.FolderOutbox(), o => o is { uid: "f1", field: "name" });
        // The deletion is still queued as value 1.
        Assert.Contains(s.FolderOutbox(), o => o is { uid: "f3", field: "deleted", value: 1 });
    }
}
