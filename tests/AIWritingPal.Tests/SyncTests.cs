/*
 * Checks how Store applies a page of remote changes, field by field. A remote field lands only
 * when its clock is higher than the local one. Also covers the meta and folder outboxes, which
 * wait for server confirmation; pending steps; drafts the server reports gone; NeedingSync; moving
 * drafts into the account store at sign-in; the one-time resync; and UTC date parsing.
 */
using System.Text.Json.Nodes;

namespace AIWritingPal.Tests;

/// <summary>Jobs 16-17: a changes page applied, the outboxes, pending steps, and sign-in adoption.</summary>
public class SyncTests
{
    /// <summary>
    /// Builds a remote draft with y_seq 3. extra is inserted inside the object, so it must start
    /// with a comma.
    /// </summary>
    private static string Doc(string uid, string extra = "") =>
        $$"""{"uid":"{{uid}}","title":"Remote","words":7,"created_at":"2026-01-01T00:00:00Z","updated_at":"2026-01-02T00:00:00Z","y_seq":3{{extra}}}""";

    [Fact]
    public void ChangesPageCreatesDraftsAndFoldersThatThenNeedTheirText()
    {
        using var s = Setup.NewStore();
        // The draft points at folder f1 before that folder arrives, and creating it is not
        // reported.
        Assert.False(s.ApplyRemote(Setup.J(Doc("r1", ""","folder":"f1","folder_clock":4"""))));
        s.ApplyRemoteFolder(Setup.J("""{"uid":"f1","name":"Work","name_clock":2,"sort_key":9,"sort_clock":2}"""));
        var row = s.RowFor("r1")!;
        Assert.Equal(("Remote", 7, "f1"), (row.Title, row.Words, row.Folder));
        // UpdatedAt comes from the server's updated_at, in seconds.
        Assert.Equal(Store.Date("2026-01-02T00:00:00Z"), row.UpdatedAt);
        Assert.Equal((true, 3L), ((bool)s.Record("r1")!["on_server"]!, (long)s.Record("r1")!["remote_seq"]!));
        // Only metadata arrived, so the new draft is listed as needing its text.
        Assert.Equal(["r1"], s.NeedingSync());
        Assert.Equal(("Work", 9L), (s.Folders()[0].Name, s.Folders()[0].SortKey));
    }

    [Fact]
    public void EachRemoteFieldLandsOnlyWithAHigherClock()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetMeta("a", "pinned", true, 20);
        // Local pinned at clock 20 beats remote clock 10, while archived has no local clock and is
        // applied.
        s.ApplyRemote(Setup.J(Doc("a", ""","pinned":false,"pinned_clock":10,"archived":true,"archived_clock":5""")));
        Assert.Equal((true, true), (s.RowFor("a")!.Pinned, s.RowFor("a")!.Archived));
        // Clock 30 overrides pinned, but archived at an equal clock 5 does not.
        s.ApplyRemote(Setup.J(Doc("a", ""","pinned":false,"pinned_clock":30,"archived":false,"archived_clock":5""")));
        Assert.Equal((false, true), (s.RowFor("a")!.Pinned, s.RowFor("a")!.Archived));

        s.ApplyRemoteFolder(Setup.J("""{"uid":"f","name":"New","name_clock":5,"deleted":false,"deleted_clock":3}"""));
        // An equal name clock and a lower deleted clock leave the folder unchanged.
        s.ApplyRemoteFolder(Setup.J("""{"uid":"f","name":"Older","name_clock":5,"deleted":true,"deleted_clock":2}"""));
        Assert.Equal("New", Assert.Single(s.Folders()).Name);
    }

    [Fact]
    public void LocalTitleStaysWhileLocalStateIsAhead()
    {
        using var s = Setup.NewStore();
        s.Write("a", "# Local\nbody", ySeq: 5, snapSeq: 5);
        // Equal y_seq 5 keeps the local title and 3 words ("#", "Local", "body").
        s.ApplyRemote(Setup.J(Doc("a").Replace("\"y_seq\":3", "\"y_seq\":5")));
        Assert.Equal(("Local", 3), (s.RowFor("a")!.Title, s.RowFor("a")!.Words));
        // A higher remote y_seq 6 takes the remote title, and the draft then needs sync.
        s.ApplyRemote(Setup.J(Doc("a").Replace("\"y_seq\":3", "\"y_seq\":6")));
        Assert.Equal("Remote", s.RowFor("a")!.Title);
        Assert.Contains("a", s.NeedingSync());
    }

    [Fact]
    public void RemoteRestoreIsReported()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetMeta("a", "deleted", true, 5);
        // A restore at clock 4 loses to the local delete at 5. Clock 9 wins, and ApplyRemote
        // returns true only for that restore.
        Assert.False(s.ApplyRemote(Setup.J(Doc("a", ""","deleted":false,"deleted_clock":4"""))));
        Assert.True(s.ApplyRemote(Setup.J(Doc("a", ""","deleted":false,"deleted_clock":9"""))));
        Assert.Null(s.RowFor("a")!.DeletedAt);
        // An unknown draft arriving deleted is created straight into trash.
        Assert.False(s.ApplyRemote(Setup.J(Doc("b", ""","deleted":true,"deleted_clock":1"""))));
        Assert.NotNull(s.RowFor("b")!.DeletedAt);
    }

    [Fact]
    public void MetaOutboxWaitsForTheServerAndKeepsANewerClock()
    {
        using var s = Setup.NewStore();
        s.Write("a", "text");
        s.SetMeta("a", "archived", true, 7);
        s.SetFolder("a", "f1", 8);
        // Nothing is queued while the draft is not on the server.
        Assert.Empty(s.MetaOutbox());
        s.SetOnServer("a");
        Assert.Contains(s.MetaOutbox(), o => o is { field: "archived", value: 1, clock: 7 });
        Assert.Contains(s.MetaOutbox(), o => o is { field: "folder", text: "f1", clock: 8 });
        // Clock 0 is raised past the last clock 7, so the queued entry shows clock 8.
        s.SetMeta("a", "archived", false, 0);
        // Confirming the stale clock 7 keeps the entry; confirming 8 clears it.
        s.MetaSent("a", "archived", 7);
        Assert.Contains(s.MetaOutbox(), o => o is { field: "archived", value: 0, clock: 8 });
        s.MetaSent("a", "archived", 8);
        Assert.DoesNotContain(s.MetaOutbox(), o => o.field == "archived");
    }

    [Fact]
    public void GoneDraftIsDeletedUnlessItHoldsUnsentSteps()
    {
        using var s = Setup.NewStore();
        s.Write("a", "plain one");
        s.Write("b", "# Kept\nunsent words");
        s.PendingAdd("b", "c1", 1, [1, 2]);
        // Without unsent steps, a gone draft is simply deleted and null is returned.
        Assert.Null(s.ApplyGone("a", t => t + " (recovered)"));
        Assert.Null(s.RowFor("a"));
        // With unsent steps, the draft comes back under a new uid, titled by the callback. It is
        // marked recovered and needing sync, and the old steps are dropped.
        var fresh = s.ApplyGone("b", t => t + " (recovered)")!;
        Assert.Null(s.RowFor("b"));
        Assert.Equal("Kept (recovered)", s.RowFor(fresh)!.Title);
        Assert.Equal(0, s.PendingCount());
        Assert.True((bool)s.Record(fresh)!["recovered"]!);
        Assert.Contains(fresh, s.NeedingSync());
        s.RecoveredDone(fresh);
        Assert.Null(s.Record(fresh)!["recovered"]);
    }

    [Fact]
    public void PendingStepsAreAckedUpToAndClearedOneByOne()
    {
        using var s = Setup.NewStore();
        for (var cs = 1; cs <= 3; cs++) s.PendingAdd("a", "c1", cs, [(byte)cs]);
        s.PendingAdd("a", "c2", 1, [9]);
        s.PendingAdd("b", "c1", 1, [9]);
        // Counts drafts with steps (a and b), not the five steps.
        Assert.Equal(2, s.PendingCount());
        // Ack removes c1's steps up to 2 for that client only; c2's step 1 stays.
        s.PendingAck("a", "c1", 2);
        Assert.Equal(["c1:3", "c2:1"], s.PendingList("a").Select(p => $"{p!["client"]}:{p["cs"]}"));
        // Step data is returned as Base64.
        Assert.Equal(Convert.ToBase64String([3]), (string)s.PendingList("a")[0]!["data"]!);
        s.PendingClear("a", "c2", 1);
        s.PendingClear("a", "c1", 3);
        Assert.Empty(s.PendingList("a"));
        Assert.Equal(1, s.PendingCount());
    }

    [Fact]
    public void NeedingSyncNamesDraftsOffTheServerBehindItOrWithSteps()
    {
        using var s = Setup.NewStore();
        s.Write("a", "synced", ySeq: 2, snapSeq: 2);
        s.SetOnServer("a");
        // Once on the server with snapSeq equal to ySeq and no steps, the draft needs nothing.
        Assert.Empty(s.NeedingSync());
        s.Write("a", "snapshot behind", ySeq: 3, snapSeq: 2);
        Assert.Equal(["a"], s.NeedingSync());
        s.Write("a", "caught up", ySeq: 3, snapSeq: 3);
        s.PendingAdd("a", "c", 1, [1]);
        Assert.Equal(["a"], s.NeedingSync());
        s.PendingAck("a", "c", 1);
        // Trashed drafts are left out, while b, not yet on the server, is listed.
        s.SetMeta("a", "deleted", true, 1);
        s.Write("b", "local only");
        Assert.Equal(["b"], s.NeedingSync());
    }

    [Fact]
    public void SignInAdoptionMovesDraftsFoldersAndQueuedClocks()
    {
        using var local = Setup.NewStore();
        using var account = Setup.NewStore();
        local.Write("a", "# Mine\ntext");
        local.SetMeta("a", "pinned", true, 77);
        local.SetFolder("a", "f1", 80);
        local.WriteFolder("f1", 60, name: "Work", sortKey: 5);
        account.Write("b", "already there");
        // MoveDrafts returns the count moved, 1 here, and empties the local store of drafts and
        // folders.
        Assert.Equal(1, local.MoveDrafts(account));
        Assert.Empty(local.List());
        Assert.Empty(local.Folders());
        var moved = account.RowFor("a")!;
        // Pin and folder keys keep their clocks, 77 and 80.
        Assert.Equal(("Mine", true, 77L, "f1", 80L), (moved.Title, moved.Pinned, moved.PinKey, moved.Folder, moved.FolderKey));
        Assert.Equal("Work", Assert.Single(account.Folders()).Name);
        // The folder's queued clock 60 moves across too.
        Assert.Contains(account.FolderOutbox(), o => o is { uid: "f1", field: "name", clock: 60 });
        account.SetOnServer("a");
        // The pin waits in the outbox until the draft is on the server, then appears with clock
        // 77.
        Assert.Contains(account.MetaOutbox(), o => o is { field: "pinned", clock: 77 });
        Assert.Equal(2, account.List().Count);
    }

    [Fact]
    public void SignInAdoptionKeepsDraftsTheAccountStoreCouldNotTake()
    {
        using var local = Setup.NewStore();
        using var account = Setup.NewStore();
        local.Write("a", "# Mine\n" + new string('x', 200_000));
        local.WriteFolder("f1", 60, name: "Work", sortKey: 5);
        // A full disk: the account's file may not grow.
        account.Query("PRAGMA max_page_count = 1");
        // When the account store refuses a write, the draft and its folder stay in the local
        // store.
        local.MoveDrafts(account);
        Assert.Null(account.RowFor("a"));
        Assert.Equal("Mine", Assert.Single(local.List()).Title);
        Assert.Single(local.Folders());
    }

    [Fact]
    public void OlderCopiesResyncFromTheStartOnce()
    {
        using var s = Setup.NewStore();
        s.SetKv("cursor", "41");
        // With no recorded fields value, the cursor is reset to "0" and fields is set to
        // SyncFields.
        s.CatchUpNewFields();
        Assert.Equal(("0", Store.SyncFields.ToString()), (s.Kv("cursor"), s.Kv("fields")));
        s.SetKv("cursor", "42");
        // Once fields is current, the cursor is left alone.
        s.CatchUpNewFields();
        Assert.Equal("42", s.Kv("cursor"));
    }

    [Fact]
    public void DatesAreReadAsUtc()
    {
        // Seconds come back as a double, so the half second is kept.
        Assert.Equal(1767225600.5, Store.Date("2026-01-01T00:00:00.5Z"));
        // A time with no zone is read as UTC.
        Assert.Equal(1767225600, Store.Date("2026-01-01 00:00:00"));
        // An offset of +01:00 gives one hour earlier: 3600 seconds less.
        Assert.Equal(1767222000, Store.Date("2026-01-01T00:00:00+01:00"));
        // Unparsable text and null both give null.
        Assert.Null(Store.Date("yesterday"));
        Assert.Null(Store.Date(null));
    }
}
