/*
 * Holds the state of the whole app window in one shared instance: the draft store, the editor
 * bridge, the sidebar lists, the account and the sync loop. The constructor loads the account,
 * opens the matching database, picks the draft to show and listens for network changes. The editor
 * reports back through Handle and reads and writes drafts through HandleStore, while menus and
 * keys enter through Run. Almost every change ends in Notify, which merges bursts of changes into
 * one Changed event on the UI dispatcher queue. When signed in, a 60-second timer starts SyncNow,
 * which pulls remote changes, sends the folder and meta outboxes and then the drafts. Adopt and
 * FinishSignOut flush the editor before they swap the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

namespace AIWritingPal {
public sealed partial class AppModel
{
    public static AppModel Shared { get; } = new();

    // Built on the UI thread, the first time the window reads Shared.
    private AppModel()
    {
        // Notify, every timer and the network callback post through this queue, so Changed always
        // fires on the thread that first built the model.
        _queue = DispatcherQueue.GetForCurrentThread();
        // The account is read before the store is opened because the database file depends on it.
        Account = AIWritingPal.Account.Load();
        Store = OpenStore(Account);
        SyncStatus = Account != null ? SyncStatus.Synced : SyncStatus.Local;
        // Token is a lambda that reads Account on every call, so the editor follows sign-in and
        // sign-out without being wired again.
        Editor = new EditorHost { OnMessage = Handle, OnStore = HandleStore, Token = () => Account?.Token };
        Prefs = Prefs.Load();
        // A missing setting reads as null and falls back to false.
        KeepRunning = Defaults.Bool("keepRunning") ?? false;
        // Anything stored under closedFolders that is not a JSON array gives an empty set; null
        // entries become empty strings.
        ClosedFolders = Defaults.Node("closedFolders") is JsonArray closed
            ? closed.Select(u => u?.GetValue<string>() ?? "").ToHashSet() : new();
        // Docs and Folders must be loaded before the current draft is chosen, because LiveDocs and
        // Current read them.
        ReloadList();
        // The last open draft while it is still live, else the newest one, else a new one.
        var last = Defaults.String("lastUid");
        // Example: if lastUid names a draft that has since been trashed, the first live row in the
        // store's list order is used; with no live rows at all, a fresh uid that has no row yet
        // becomes current.
        CurrentUid = LiveDocs.FirstOrDefault(d => d.Uid == last)?.Uid ?? LiveDocs.FirstOrDefault()?.Uid ?? Store.NewUid();
        LiveTitle = Current?.Title ?? "";
        LiveHint = Current?.FirstSentence ?? "";
        Route = Route.Doc;
        Here = new();
        SidebarOpen = true;
        DragFrom = new SideGroup.Recent();
        Online = IsOnline();
        // The handler is posted to the queue before it touches Online, since the connectivity
        // event may arrive on another thread.
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += _ =>
            _queue.TryEnqueue(() => { Online = IsOnline(); Notify(); });
    }

    /// <summary>
    /// Each account has its own database file named by its key under the accounts folder, and
    /// signed-out drafts live in drafts.sqlite, so switching accounts means switching files.
    /// </summary>
    private static Store OpenStore(AccountInfo? account) => new(
        account == null
            ? Path.Combine(Defaults.DataDir, "drafts.sqlite")
            : Path.Combine(Defaults.DataDir, "accounts", account.Key + ".sqlite"));

    /// <summary>
    /// Online only when the current profile reports full internet access; no profile at all counts
    /// as offline.
    /// </summary>
    private static bool IsOnline()
    {
        try
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation
                .GetInternetConnectionProfile();
            return profile is { } p
                   && p.GetNetworkConnectivityLevel() ==
                      Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch { return true; }
    }

    // A reading position saved before a restart comes back only for the same document.
    public Task StartEditor()
    {
        JsonNode? resume = null;
        if (Defaults.Node("resume") is JsonObject o)
        {
            // The saved position is removed before the uid check, so a position for another
            // document is dropped as well and never comes back on a later start.
            Defaults.Remove("resume");
            if (o["uid"]?.GetValue<string>() == CurrentUid) resume = o;
        }
        // A uid with no stored row yet gets a blank record; the third argument tells the editor
        // whether an account is signed in.
        return Editor.StartAsync(Prefs,
            Store.Record(CurrentUid) ?? Store.Blank(CurrentUid),
            Account != null, resume);
    }

    /// <summary>
    /// Any number of calls made before the queued callback runs produce a single Changed event.
    /// </summary>
    public void Notify()
    {
        if (_notifyQueued) return;
        _notifyQueued = true;
        // The flag is cleared before the handlers run, so a Notify made from inside a Changed
        // handler queues one more round instead of being lost.
        _queue.TryEnqueue(() => { _notifyQueued = false; Changed?.Invoke(); });
    }

    // --- State ---

    public Store Store { get; private set; }
    public EditorHost Editor { get; }
    /// <summary>
    /// Every row the store lists, trashed and archived ones included; HandleStore, Trash, Restore
    /// and DeleteForever change it in place between reloads.
    /// </summary>
    public List<DocRow> Docs { get; private set; }
    public Route Route { get; private set; }
    /// <summary>
    /// Can name a uid that has no stored row yet, for example right after NewDraft.
    /// </summary>
    public string CurrentUid { get; private set; }
    /// <summary>
    /// LiveTitle and LiveHint come from the editor's stats messages and are reset from the stored
    /// row by LoadCurrent.
    /// </summary>
    public string LiveTitle { get; private set; }
    public string LiveHint { get; private set; }
    public Stats Stats { get; private set; }
    public Prefs Prefs { get; private set; }
    public bool KeepRunning { get; private set; }
    public bool ShowPalette { get; private set; }
    public bool ShowShortcuts { get; private set; }
    public bool Reading { get; private set; }
    public bool InFocus { get; private set; }
    public bool FocusChrome { get; private set; }
    public bool SidebarOpen { get; private set; }
    public DraftsFilter DraftsFilter { get; set; }
    public string? DraftsFolder { get; set; }
    public List<FolderRow> Folders { get; private set; }
    /// <summary>
    /// Persisted under closedFolders by SetFolderClosed.
    /// </summary>
    public HashSet<string> ClosedFolders { get; }
    public string? RenamingFolder { get; set; }
    public SideGroup DragFrom { get; set; }
    public Action? NoticeUndo { get; private set; }
    public string? Notice { get; private set; }
    public bool EditorShown { get; private set; }
    public bool Typing { get; private set; }
    public AccountInfo? Account { get; private set; }
    public SyncStatus SyncStatus { get; private set; }
    /// <summary>
    /// Filled from the editor's sync reports; Subtitle only checks whether it holds "web".
    /// </summary>
    public List<string> Here { get; private set; }
    public string? PanelOpen { get; private set; }
    /// <summary>
    /// Kept equal to Store.PendingCount after each pending change and after each sync round.
    /// </summary>
    public int PendingDrafts { get; private set; }
    public DateTime? LastSync { get; private set; }
    public bool SigningIn { get; private set; }
    /// <summary>
    /// Raw JSON from the usage endpoint, null until fetched and again after sign-out.
    /// </summary>
    public JsonElement? Quota { get; private set; }
    public bool Online { get; private set; }
    public string? PlanName { get; private set; }
    /// <summary>
    /// Slugs of starters that are locked for this account; null until usage has been fetched, which
    /// Start treats as nothing locked.
    /// </summary>
    public HashSet<string>? LockedStarters { get; private set; }
    /// <summary>
    /// Shown in the UI while a round runs; the private _syncing flag is the one that stops a second
    /// round from starting.
    /// </summary>
    public bool SyncingNow { get; private set; }

    /// <summary>
    /// Raised only from Notify, on the dispatcher queue.
    /// </summary>
    public event Action? Changed;

    // --- Derived ---

    public List<DocRow> LiveDocs => Docs.Where(d => d.DeletedAt is not { }).ToList();

    public List<DocRow> ListedDocs =>
        Docs.Where(d => d.DeletedAt is not { } && !d.Archived).ToList();

    public List<DocRow> ArchivedDocs =>
        Docs.Where(d => d.DeletedAt is not { } && d.Archived).ToList();

    // The user's manual order; pins without a rank fall back to recency.
    public List<DocRow> Pinned => ListedDocs.Where(d => d.Pinned)
        .OrderByDescending(d => d.PinKey).ThenByDescending(d => d.UpdatedAt)
        .ThenByDescending(d => d.Uid, StringComparer.Ordinal).ToList();

    // Only a folder that exists puts a document under the folder heading; any
    // other value falls to Recent.
    public string? FolderOf(DocRow d)
    {
        var f = d.Folder;
        return f != null && Folders.Any(x => x.Uid == f) ? f : null;
    }

    /// <summary>
    /// Filters only by the folder value, so a pinned draft in a folder appears both here and under
    /// Pinned; it does not check that the folder still exists.
    /// </summary>
    public List<DocRow> FolderDocs(string folder) => ListedDocs
        .Where(d => d.Folder == folder).OrderBy(d => d.FolderKey)
        .ThenBy(d => d.Uid, StringComparer.Ordinal).ToList();

    public List<DocRow> Recent
    {
        get
        {
            // A draft goes to Recent when it is not pinned and has no folder or a folder that no
            // longer exists, matching FolderOf; the rows keep Docs order.
            var ids = Folders.Select(x => x.Uid).ToHashSet();
            return ListedDocs.Where(d => !d.Pinned &&
                                         (d.Folder is not { } f || !ids.Contains(f))).ToList();
        }
    }

    /// <summary>
    /// Null while CurrentUid has no row in Docs, such as a new draft before its first save.
    /// </summary>
    public DocRow? Current => Docs.FirstOrDefault(d => d.Uid == CurrentUid);

    // The document name while there is one, otherwise the hint, otherwise the placeholder.
    public string TitleText => LiveTitle.Length > 0 ? LiveTitle
        : LiveHint.Length > 0 ? LiveHint : L10n.T("editor.new");

    public string Subtitle
    {
        get
        {
            // With a selection both counts are filled in, e.g. Sel 12 and Words 300 give the
            // words_selected text for 12 of 300; without one, Words is also passed as the count
            // argument.
            var words = Stats.Sel > 0
                ? L10n.T("editor.words_selected", new Dictionary<string, string>
                    { ["sel"] = L10n.Num(Stats.Sel), ["total"] = L10n.Num(Stats.Words) })
                : L10n.T("editor.words", null, Stats.Words);
            var parts = new List<string> { StatusText, words };
            // The location text goes between the status and the word count, only when signed in
            // and the editor has reported places; "web" anywhere in the list picks the web
            // wording.
            if (Here.Count > 0 && Account != null)
                parts.Insert(1, L10n.T(Here.Contains("web") ? "mac.status.here_web" : "mac.status.here_mac"));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Syncing and Pending both read as saving, and SignedOut, the only value without its own arm,
    /// falls to the sign-in-again text.
    /// </summary>
    public string StatusText => SyncStatus switch
    {
        SyncStatus.Local => L10n.T("mac.status.local"),
        SyncStatus.Synced => L10n.T("mac.status.synced"),
        SyncStatus.Syncing or SyncStatus.Pending => L10n.T("editor.status.saving"),
        SyncStatus.Offline => L10n.T("mac.status.offline"),
        SyncStatus.Paused => L10n.T("mac.status.paused"),
        _ => L10n.T("mac.status.signin_again"),
    };

    // --- Commands ---

    public string TitleOf(Cmd c)
    {
        // Each alternate label is used only when the command defines one and the matching state is
        // on.
        if (c.Id == "doc.pin" && (Current?.Pinned ?? false) && c.Alt != null) return L10n.T(c.Alt);
        if (c.Id == "doc.archive" && (Current?.Archived ?? false) && c.Alt != null) return L10n.T(c.Alt);
        if (c.Id == "read.aloud" && Reading && c.Alt != null) return L10n.T(c.Alt);
        return L10n.T(c.Label);
    }

    /// <summary>
    /// Commands that need no document always run, commands that act on the stored draft also need
    /// Current, and every other id, unknown ones included, needs the document route.
    /// </summary>
    public bool CanRun(string id) => id switch
    {
        "doc.new" or "doc.search" or "view.focus" or "folder.new" or "view.sidebar"
            or "go.templates" or "view.keys" or "go.drafts" or "help.whats_new"
            or "help.feedback" or "go.settings" => true,
        "doc.pin" or "doc.folder" or "doc.trash" or "doc.duplicate" or "doc.archive"
            => Route == Route.Doc && Current != null,
        _ => Route == Route.Doc,
    };

    // A command repeated within 150 ms (menu accelerator and page key together) runs once.
    public void Run(string id)
    {
        var now = DateTime.UtcNow;
        // The time is stored before CanRun, so even a refused attempt blocks a repeat. Example:
        // calls at 0 ms and 100 ms run once; a third at 260 ms is 160 ms after the second and runs
        // again.
        if (_ranAt.TryGetValue(id, out var last) && (now - last).TotalMilliseconds < 150) return;
        _ranAt[id] = now;
        if (!CanRun(id)) return;
        switch (id)
        {
            case "pencil.edit": Pencil(); return;
            case "pencil.ask": Panel("ask"); return;
            case "pencil.review": Panel("review"); return;
            case "write.session": Page("session"); return;
            case "write.rest": Page("rest"); return;
            case "read.aloud": Page("aloud"); return;
            case "read.reader": Panel("read"); return;
            case "read.outline": Panel("outline"); return;
            case "write.grid": Page("grid"); return;
            case "write.proof": Page("proof"); return;
            case "write.habits":
                if (Account == null) { Say(L10n.T("mac.habits.account")); return; }
                Page("habits");
                return;
            case "doc.new": NewDraft(); return;
            case "doc.search": ShowPalette = true; ShowShortcuts = false; Notify(); return;
            case "doc.rename": Rename(); return;
            case "doc.pin": TogglePin(CurrentUid); return;
            case "doc.archive": ToggleArchive(CurrentUid); return;
            // Does nothing until the window has set ShowFolderMenu.
            case "doc.folder": ShowFolderMenu?.Invoke(CurrentUid); return;
            case "folder.new": NewFolder(); return;
            case "doc.history": Panel("history"); return;
            case "doc.save_version": SaveVersion(); return;
            // The asynchronous commands are started and their tasks discarded, so Run returns at
            // once.
            case "doc.tidy": _ = Tidy(); return;
            case "fmt.text": Format("text"); return;
            case "fmt.h1": Format("h1"); return;
            case "fmt.h2": Format("h2"); return;
            case "fmt.h3": Format("h3"); return;
            case "fmt.bullet": Format("bullet"); return;
            case "fmt.numbered": Format("numbered"); return;
            case "fmt.todo": Format("todo"); return;
            case "fmt.quote": Format("quote"); return;
            case "fmt.code": Format("code"); return;
            case "doc.duplicate": _ = Duplicate(); return;
            case "doc.trash": Trash(CurrentUid); return;
            case "share.copy_md": _ = CopyMarkdown(); return;
            case "share.copy_rich": _ = CopyFormatted("rich"); return;
            case "share.copy_wechat": _ = CopyFormatted("wechat"); return;
            case "share.md": _ = Export("md"); return;
            case "share.docx": _ = Export("docx"); return;
            case "share.html": _ = Export("html"); return;
            case "share.print": Editor.Print(); return;
            case "view.focus": ToggleFocus(); return;
            case "view.sidebar": ToggleSidebar(); return;
            case "view.keys": ShowShortcuts = true; ShowPalette = false; Notify(); return;
            case "help.whats_new":
                // Only the zh locale gets the locale-prefixed changelog path; every other locale,
                // English included, goes to the origin's plain /changelog.
                EditorHost.Open(L10n.Locale == "zh" ? SiteUrl("/changelog") : AIWritingPal.Account.Origin + "/changelog");
                return;
            case "help.feedback": Feedback(); return;
            case "go.drafts": Go(Route.Drafts); return;
            case "go.templates": Go(Route.Templates); return;
            case "go.settings": Go(Route.Settings); return;
            // Reached only on the document route, since CanRun has already refused unknown ids
            // elsewhere.
            default: Timing.Log("unknown command " + id); return;
        }
    }

    public void Pencil()
    {
        // Without an account a notice is shown and the editor is not called.
        if (Account == null) { Say(L10n.T("mac.pencil.account")); return; }
        _ = Editor.Call("window.awpMac.pencil()");
    }

    public void Panel(string kind)
    {
        // Panel and the other public helpers repeat the route check because they can be called
        // directly, not only through Run.
        if (Route != Route.Doc) return;
        if (Account == null)
        {
            // The history panel has its own sign-in message; every other panel kind shares the
            // pencil one.
            Say(L10n.T(kind == "history" ? "mac.history.account" : "mac.pencil.account"));
            return;
        }
        _ = Editor.Call("window.awpMac.panel('" + kind + "')");
    }

    public void SaveVersion() => _ = Editor.Call("window.awpMac.saveVersion()");

    public void Page(string name)
    {
        if (Route != Route.Doc) return;
        // Focus goes to the editor before the page function is called.
        Editor.Focus();
        _ = Editor.Call("window.awpMac." + name + "()");
    }

    public void Format(string block)
    {
        if (Route != Route.Doc) return;
        Editor.Focus();
        _ = Editor.Call("window.awpMac.format('" + block + "')");
    }

    public void Rename()
    {
        Editor.Focus();
        _ = Editor.Call("window.awpMac.rename()");
    }

    public async Task Tidy()
    {
        // Only a JSON true counts as a change; any other reply, null included, reports the
        // document as already tidy.
        var changed = await Editor.Call("window.awpMac.tidy()") is { ValueKind: JsonValueKind.True };
        Say(L10n.T(changed ? "editor.tidy.done" : "editor.tidy.clean"));
    }

    public async Task Duplicate()
    {
        if (Route != Route.Doc || Current == null) return;
        // The flush comes first so the editor's duplicate holds the latest edits; a reply without
        // an object holding a json string stops here with nothing saved.
        await FlushEditor();
        if (await Editor.Call("window.awpMac.duplicate()") is not { ValueKind: JsonValueKind.Object } r
            || Json.Str(r, "json") is not { } json) return;
        var title = Json.Str(r, "title") ?? "";
        var uid = Store.NewUid();
        // An untitled source keeps an empty title; otherwise the library.copy_of text wraps the
        // old title. The copy is saved under a fresh uid, the list is reloaded and the copy
        // opened.
        Store.Save(uid, title.Length == 0 ? "" : L10n.T("library.copy_of", "title", title), json,
            Json.Str(r, "plain") ?? "", Json.Int(r, "words"), Json.Str(r, "lang"));
        ReloadList();
        Open(uid);
        Say(L10n.T("library.toast.duplicated"));
    }

    // A starter opens in a fresh draft unless the open one is still unsaved.
    public async Task Start(Starter starter)
    {
        if (Account == null) { Say(L10n.T("mac.templates.signin")); return; }
        await FlushEditor();
        // A draft that already has a stored row gets a fresh uid, while an unsaved one keeps its
        // uid and is reused for the starter.
        if (Current != null) CurrentUid = Store.NewUid();
        Route = Route.Doc;
        Stats = new();
        LiveTitle = "";
        LiveHint = "";
        Here = new();
        Defaults.Set("lastUid", CurrentUid);
        Notify();
        // The blank load must finish before the starter is applied, or the starter would land in
        // the previous document.
        await Editor.Call("window.awpMac.load(d)", ("d", Store.Blank(CurrentUid)));
        Editor.Focus();
        await Editor.Call("window.awpMac.starter(def)",
            ("def", starter.Definition(LockedStarters?.Contains(starter.Slug) ?? false)));
    }

    // --- Inbound from the editor ---

    // Clock values must keep increasing even if the wall clock steps backward.
    private long _lastClock;
    private long Clock()
    { _lastClock = Math.Max(_lastClock + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 4096); return _lastClock; }

    /// <summary>
    /// Message types not listed below are ignored.
    /// </summary>
    private void Handle(string type, JsonElement b)
    {
        switch (type)
        {
            case "html": Timing.Mark("page.html"); return;
            case "script": Timing.Mark("page.script"); return;
            case "ready":
                Timing.Mark("editor.ready");
                // The editor may have started with another draft than the current one; it is
                // reloaded then, and a signed-in session starts the sync timer.
                if (Json.Str(b, "uid") != CurrentUid) LoadCurrent();
                if (Account != null) StartSyncing();
                return;
            case "loaded":
                Timing.Mark("editor.loaded");
                if (!EditorShown) { EditorShown = true; Notify(); }
                // A new draft asked for before the editor was ready is made once, here.
                if (_newWhenReady) { _newWhenReady = false; NewDraft(); }
                DebugScript.StartIfAsked(this);
                return;
            case "failed": Say(L10n.T("win.webview.missing")); return;
            case "stats":
                LiveTitle = Json.Str(b, "title") ?? "";
                LiveHint = Json.Str(b, "hint") ?? "";
                Stats = new(Json.Int(b, "words"), Json.Int(b, "sel"),
                    Json.Int(b, "chars"), Json.Int(b, "minutes"));
                Notify();
                return;
            case "sync":
                // A report for a document that is no longer open must not change
                // the status of the one that is.
                if (Json.Str(b, "uid") != CurrentUid || Account == null) return;
                // A missing or unknown state parses as Synced.
                SyncStatus = ParseStatus(Json.Str(b, "state"));
                if (SyncStatus == SyncStatus.SignedOut) SignedOutByServer();
                // Each report replaces the list, and a report without an array clears it.
                Here = Json.Obj(b, "here") is { ValueKind: JsonValueKind.Array } a
                    ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                    : new();
                Notify();
                return;
            case "merged": Say(L10n.T("mac.sync.merged")); return;
            case "restored": Say(L10n.T("sync.restored.here")); return;
            // The open draft went away on the server while it held unsent edits:
            // those are kept in a new copy.
            case "gone":
                // Only a report for the open draft with unsent edits leads to recovery; other
                // drafts are handled by SyncNow's gone list.
                if (Json.Str(b, "uid") is { } gone && gone == CurrentUid && Json.Flag(b, "edits")) _ = Recover(gone);
                return;
            case "synced":
                // Refresh the row so the accepted save is not pushed again.
                if (Json.Str(b, "uid") is { } ok) if (Store.RowFor(ok) is { } row)
                    { var i = Docs.FindIndex(d => d.Uid == ok); if (i >= 0) Docs[i] = row; }
                PendingDrafts = Store.PendingCount();
                Notify();
                return;
            case "quota": Quota = Json.Obj(b, "quota"); Notify(); return;
            case "typing": SetTyping(true); return;
            case "pointer": Pointer(Json.Int(b, "y"), Json.Flag(b, "down")); return;
            // In Focus mode a pointer at the top edge brings the chrome back.
            case "pointerTop": if (InFocus && !FocusChrome) { FocusChrome = true; Notify(); } SetTyping(false); return;
            case "open":
                if (Json.Str(b, "path") is { } p) EditorHost.Open(SiteUrl(p));
                return;
            case "pencil": Say(L10n.T("mac.pencil.account")); return;
            case "panel": PanelOpen = Json.Str(b, "kind"); Notify(); return;
            case "exitFocus": if (InFocus) ToggleFocus(); return;
            // The toggle runs only when the requested state differs from the current one, so
            // repeated messages do nothing.
            case "focus": if (Json.Flag(b, "on") != InFocus) ToggleFocus(); return;
            // Capped so a page cannot grow the stored settings without bound.
            case "sessionSettings":
                if (Json.Str(b, "json") is { } s && s.Length < 4096) Defaults.Set("session.settings", s);
                return;
            case "reading": Reading = Json.Flag(b, "on"); Notify(); return;
            case "saveFile":
                // The text is saved as UTF-8 through the window's SaveFile, and the returned task
                // is not awaited.
                if (Json.Str(b, "name") is { } n && Json.Str(b, "text") is { } t)
                    SaveFile(n, Encoding.UTF8.GetBytes(t));
                return;
            // Shell commands the editor cannot run itself.
            case "run": if (Json.Str(b, "id") is { } id) Run(id); return;
        }
    }

    /// <summary>
    /// Anything unrecognised, null included, counts as Synced.
    /// </summary>
    private static SyncStatus ParseStatus(string? s) => s switch
    {
        "local" => SyncStatus.Local,
        "syncing" => SyncStatus.Syncing,
        "pending" => SyncStatus.Pending,
        "offline" => SyncStatus.Offline,
        "paused" => SyncStatus.Paused,
        "signed-out" => SyncStatus.SignedOut,
        _ => SyncStatus.Synced,
    };

    private async Task Recover(string uid)
    {
        // Flush first so the copy holds what is on screen.
        await FlushEditor();
        // The new copy's title comes from the current row's title, else its first sentence; no row
        // gives an empty title, which RecoveredTitle replaces with the new-document text.
        CurrentUid = Store.RecoverAsNew(uid, RecoveredTitle(Current is { } row
            ? row.Title.Length > 0 ? row.Title : row.FirstSentence : ""));
        ReloadList();
        LoadCurrent();
        Say(L10n.T("sync.recovered"));
        // Syncing right away sends the recovered copy.
        SyncSoon();
    }

    // The editor's calls into the draft store. Returning null makes the bridge
    // report failure.
    private object? HandleStore(string op, JsonElement b)
    {
        // A missing uid becomes an empty string rather than null.
        var uid = Json.Str(b, "uid") ?? "";
        switch (op)
        {
            case "get": return Store.Record(uid);
            case "save":
            {
                // A state that is missing or does not decode as base64 fails the save.
                if (Json.Base64(b, "state") is not { } state) return false;
                var title = Json.Str(b, "title") ?? "";
                var plain = Json.Str(b, "plain") ?? "";
                // A late write for an empty document the library no longer holds
                // must not recreate its row.
                if (Store.RowFor(uid) == null && title.Length == 0
                    && string.IsNullOrWhiteSpace(plain)) return false;
                // Only a save for the open draft counts as a local edit; saves for other drafts,
                // such as those made during SyncDocs, leave their place in the list.
                var causedByLocalEdit = uid == CurrentUid;
                var saved = Store.SaveState(uid, state,
                    Json.Int(b, "y_seq"), Json.Int(b, "snap_seq"), title, plain,
                    Json.Int(b, "words"), Json.Str(b, "lang"),
                    causedByLocalEdit);
                // A null from SaveState is reported to the editor as a failed save.
                if (saved == null) return false;
                var i = Docs.FindIndex(d => d.Uid == uid);
                // Example: with Docs [A, B, C] and C open, saving C gives [C, A, B]; saving B
                // while C is open gives [A, B, C] with B's row replaced; a row not in the cache
                // goes first.
                if (i < 0) Docs.Insert(0, saved);
                // Only the document being edited here moves to the top.
                else if (causedByLocalEdit && i > 0) { Docs.RemoveAt(i); Docs.Insert(0, saved); }
                else Docs[i] = saved;
                Notify();
                return true;
            }
            case "onServer": Store.SetOnServer(uid); return true;
            case "pending.add":
                // Data that does not decode is skipped, but the call still reports success.
                if (Json.Base64(b, "data") is { } data)
                {
                    Store.PendingAdd(uid, Json.Str(b, "client") ?? "",
                        Json.Int(b, "cs"), data);
                    PendingDrafts = Store.PendingCount(); Notify();
                }
                return true;
            // The pending count is recomputed after every acknowledgement.
            case "pending.ack": Store.PendingAck(uid, Json.Str(b, "client") ?? "", Json.Int(b, "upTo"));
                PendingDrafts = Store.PendingCount(); Notify();
                return true;
            case "pending.clear": Store.PendingClear(uid, Json.Str(b, "client") ?? "", Json.Int(b, "cs")); return true;
            case "pending.list": return Store.PendingList(uid);
            case "base.set":
                Store.BaseSet(uid, Json.Str(b, "client") ?? "", Json.Base64(b, "data"),
                    Json.Int(b, "seq"), Json.Str(b, "except") ?? "");
                return true;
            case "base.list": return Store.BaseList(uid);
            case "recovered.done": Store.RecoveredDone(uid); return true;
        }
        return null;
    }

    private static string RecoveredTitle(string title)
        => L10n.T("sync.recovered_title", "title",
            title.Length == 0 ? L10n.T("editor.new") : title);

    private void LoadCurrent()
    {
        LiveTitle = Current?.Title ?? "";
        LiveHint = Current?.FirstSentence ?? "";
        Here = new();
        if (Account != null) SyncStatus = SyncStatus.Synced;
        // Clearing Here and resetting the status when signed in keeps the previous draft's sync
        // state from showing on the new one.
        Editor.Load(Store.Record(CurrentUid) ?? Store.Blank(CurrentUid));
        // The open draft is remembered so the next start reopens it.
        Defaults.Set("lastUid", CurrentUid);
        Notify();
    }

    public Task FlushEditor() => Editor.Flush();

    // Drafts and folders are loaded together.
    public void ReloadList()
    {
        // Docs and Folders are replaced by new lists, so any index taken from the old Docs is
        // stale afterwards.
        Docs = Store.List();
        Folders = Store.Folders();
        Notify();
    }

    // --- Navigation ---

    public void Go(Route route)
    {
        // Back from Settings returns to the page Settings was opened over.
        if (route == Route.Settings && Route != Route.Settings) _routeBeforeSettings = Route;
        Route = route;
        ShowPalette = ShowShortcuts = false;
        // Opening Templates also starts a usage refresh, which fetches only when the cached usage
        // is missing or more than ten minutes old.
        if (route == Route.Templates) RefreshUsage();
        Notify();
    }

    public void Back()
    {
        // Goes to the route saved when Settings was opened; since that route is never Settings
        // itself, Go does not overwrite it.
        Go(_routeBeforeSettings);
        if (Route == Route.Doc) Editor.Focus();
    }

    public void Open(string uid)
    {
        // Opening the draft that is already current only switches route and focus; the editor is
        // not reloaded.
        var alreadyOpen = uid == CurrentUid;
        if (Route != Route.Doc) { Route = Route.Doc; Notify(); }
        if (!alreadyOpen) { CurrentUid = uid; LoadCurrent(); }
        Editor.Focus();
    }

    // Until the editor has loaded, the new draft waits for its "loaded" event.
    public void NewDraftWhenReady()
    {
        if (Editor.IsReady) NewDraft();
        else _newWhenReady = true;
    }

    private bool _newWhenReady;

    public void NewDraft()
    {
        // The fresh uid has no row yet, so LoadCurrent loads a blank record and Current stays null
        // until the first save.
        CurrentUid = Store.NewUid();
        Route = Route.Doc;
        Stats = new();
        LoadCurrent();
        Editor.Focus();
    }

    // Pinning an archived draft also brings it back from the archive.
    public void TogglePin(string uid)
    {
        if (Docs.FirstOrDefault(d => d.Uid == uid) is { } d) SetPinned(uid, !d.Pinned);
    }
    public void SetPinned(string uid, bool on)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        // An unknown uid or an unchanged state writes nothing; unpinning never touches the
        // archived flag.
        if (d == null || d.Pinned == on) return;
        Store.SetMeta(uid, "pinned", on, Clock());
        // Each write takes its own Clock value, so the unarchive is ordered after the pin.
        if (on && d.Archived) Store.SetMeta(uid, "archived", false, Clock());
        ReloadList(); SyncSoon();
    }

    // Places a pinned row at an offset: a rank between its neighbours when
    // there is room, otherwise the whole list is renumbered.
    public void PlacePinned(string uid, int offset)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        // Trashed rows cannot be placed. The list is Pinned, which leaves out archived rows.
        if (d == null || d.DeletedAt is { }) return;
        var list = Pinned;
        // The offset counts slots in the list that still holds the row, so removing it shifts
        // later slots down by one. Example: in [A, B, C], dropping A at offset 2 becomes slot 1 of
        // [B, C], between B and C; dropping it at offset 1 becomes slot 0, where it already was,
        // and nothing changes.
        offset = Math.Clamp(offset, 0, list.Count);
        var from = list.FindIndex(x => x.Uid == uid);
        if (from >= 0)
        {
            list.RemoveAt(from);
            if (from < offset) offset--;
            if (from == offset) return;
        }
        else { Store.SetMeta(uid, "pinned", true, Clock()); if (d.Archived) Store.SetMeta(uid, "archived", false, Clock()); }
        if (!d.Pinned && offset <= 0) { /* Newest already comes first locally. */ }
        else
        {
            var now = Clock();
            // The neighbours are the rows before and after the slot, null at either end; when
            // Between finds no key between them, the moved row is inserted and every row gets a
            // new key written with the same clock.
            if (PinOrder.Between(offset <= 0 ? null : list[offset - 1].PinKey,
                    offset >= list.Count ? null : list[offset].PinKey, now) is { } key)
                Store.SetRank(uid, key, now);
            else
            {
                list.Insert(offset, d);
                var keys = PinOrder.Renumbered(list.Count, now);
                for (var i = 0; i < list.Count; i++) Store.SetRank(list[i].Uid, keys[i], now);
            }
        }
        ReloadList(); SyncSoon();
    }

    // A drag's destination: the row it hovered, which half, and that row's group.
    public void DropOnRow(string uid, string target, SideGroup group, bool below)
    {
        // Dropping a row on itself does nothing, and so does a target missing from the group's
        // list.
        if (uid == target) return;
        switch (group)
        {
            case SideGroup.Pinned:
                var p = Pinned.FindIndex(x => x.Uid == target);
                if (p >= 0) PlacePinned(uid, below ? p + 1 : p);
                break;
            case SideGroup.InFolder f:
                var c = FolderDocs(f.Uid).FindIndex(x => x.Uid == target);
                if (c >= 0) PlaceInFolder(uid, f.Uid, below ? c + 1 : c);
                break;
            default:
                BackToRecent(uid);
                break;
        }
    }

    // Back to Recent: leaving Pinned unpins, leaving a folder clears the folder.
    public void BackToRecent(string uid)
    {
        // Only a drag that started under Pinned or in a folder changes anything here.
        switch (DragFrom)
        {
            case SideGroup.Pinned: SetPinned(uid, false); break;
            case SideGroup.InFolder: MoveToFolder(uid, null); break;
        }
    }

    // Archiving unpins; its undo restores the pin.
    public void ToggleArchive(string uid)
    {
        if (Docs.FirstOrDefault(d => d.Uid == uid) is { } d) SetArchived(uid, !d.Archived);
    }
    public void SetArchived(string uid, bool on)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        // Trashed rows and unchanged states are skipped.
        if (d is not { DeletedAt: null } || d.Archived == on) return;
        var wasPinned = d.Pinned;
        Store.SetMeta(uid, "archived", on, Clock());
        if (on && wasPinned) Store.SetMeta(uid, "pinned", false, Clock());
        ReloadList();
        // The undo unarchives first and then restores the pin saved in wasPinned; with an undo
        // attached, the notice stays six seconds.
        if (on) Say(L10n.T("library.toast.archived"), () => { SetArchived(uid, false); if (wasPinned) SetPinned(uid, true); });
        else Say(L10n.T("library.toast.unarchived"));
        SyncSoon();
    }

    // Quiet skips the move confirmation.
    public void MoveToFolder(string uid, string? folder, bool quiet = false)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        // Moving to the folder the row already has writes nothing; a null folder takes the row out
        // of its folder.
        if (d is not { } || d.Folder == folder) return;
        Store.SetFolder(uid, folder, Clock());
        if (folder != null) SetFolderClosed(folder, false); // show the destination
        ReloadList();
        // The folder name is looked up after the reload, and an unknown folder gives an empty
        // name.
        if (!quiet) Say(folder == null
            ? L10n.T("app.folder.removed")
            : L10n.T("app.folder.moved", "name", Folders.FirstOrDefault(f => f.Uid == folder)?.DisplayName ?? ""));
        SyncSoon();
    }

    // Same ranking as PlacePinned, within the folder's list; a row new to the
    // folder dropped at the end needs no rank.
    public void PlaceInFolder(string uid, string folder, int offset)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        // Trashed or unknown rows cannot be placed.
        if (d is not { DeletedAt: null }) return;
        var list = FolderDocs(folder);
        offset = Math.Clamp(offset, 0, list.Count);
        var from = list.FindIndex(x => x.Uid == uid);
        if (from >= 0)
        {
            list.RemoveAt(from);
            if (from < offset) offset--;
            if (from == offset) return;
        }
        else
        {
            Store.SetFolder(uid, folder, Clock());
            SetFolderClosed(folder, false);
            // A row new to the folder dropped at the end is finished once its folder is set; rows
            // placed anywhere else go on to get a rank.
            if (offset >= list.Count) { ReloadList(); SyncSoon(); return; }
        }
        var now = Clock();
        if (FolderOrder.Between(offset <= 0 ? null : list[offset - 1].FolderKey,
                offset >= list.Count ? null : list[offset].FolderKey, now) is { } key)
            Store.SetFolderRank(uid, key, now);
        else
        {
            list.Insert(offset, d);
            var keys = FolderOrder.Renumbered(list.Count, now);
            for (var i = 0; i < list.Count; i++) Store.SetFolderRank(list[i].Uid, keys[i], now);
        }
        ReloadList(); SyncSoon();
    }

    // A new folder opens the sidebar and starts in rename mode.
    public string NewFolder()
    {
        var uid = Store.NewUid();
        // The same clock value is passed to both WriteFolder arguments.
        var clock = Clock();
        Store.WriteFolder(uid, clock, L10n.T("app.folder.untitled"), clock);
        SetFolderClosed(uid, false);
        // The sidebar is opened through ToggleSidebar, which does nothing in Focus mode.
        if (!SidebarOpen) ToggleSidebar();
        RenamingFolder = uid;
        ReloadList();
        SyncSoon();
        return uid;
    }

    // Empty text, or the same name again, writes nothing.
    public void RenameFolder(string uid, string name)
    {
        // The rename mode ends even when nothing is written. Names over 120 characters are cut,
        // e.g. a 130-character name is stored as its first 120.
        name = name.Trim();
        RenamingFolder = null;
        if (name.Length > 0 && Folders.FirstOrDefault(f => f.Uid == uid)?.Name != name)
            Store.WriteFolder(uid, Clock(), name.Length > 120 ? name[..120] : name);
        ReloadList();
        SyncSoon();
    }

    public void DeleteFolder(string uid)
    {
        // The count is taken before the delete; after the reload the folder is gone, so its drafts
        // fall back to Recent through FolderOf and Recent.
        var drafts = FolderDocs(uid).Count;
        Store.WriteFolder(uid, Clock(), deleted: true);
        // Dropping the id from ClosedFolders keeps deleted folders out of the stored set.
        SetFolderClosed(uid, false);
        ReloadList();
        Say(drafts > 0
            ? L10n.T("app.folder.deleted_drafts", new Dictionary<string, string> { ["count"] = L10n.Num(drafts) }, drafts)
            : L10n.T("app.folder.deleted"));
        SyncSoon();
    }

    // Drop a folder between two rows of the sidebar.
    public void PlaceFolder(string uid, int offset)
    {
        // Same slot arithmetic as PlacePinned, on all folders and their SortKey; an unknown uid is
        // ignored.
        var all = Folders.ToList();
        var from = all.FindIndex(f => f.Uid == uid);
        if (from < 0) return;
        offset = Math.Clamp(offset, 0, all.Count);
        var item = all[from];
        all.RemoveAt(from);
        if (from < offset) offset--;
        if (from == offset) return;
        var now = Clock();
        if (FolderOrder.Between(offset <= 0 ? null : all[offset - 1].SortKey,
                offset >= all.Count ? null : all[offset].SortKey, now) is { } key)
            Store.WriteFolder(uid, now, sortKey: key);
        else
        {
            all.Insert(offset, item);
            var keys = FolderOrder.Renumbered(all.Count, now);
            for (var i = 0; i < all.Count; i++) Store.WriteFolder(all[i].Uid, now, sortKey: keys[i]);
        }
        ReloadList();
        SyncSoon();
    }

    public void ToggleFolder(string uid)
    {
        SetFolderClosed(uid, !ClosedFolders.Contains(uid));
        // SetFolderClosed does not notify, so the toggle does.
        Notify();
    }

    // Flips the set and stores it; callers redraw themselves.
    private void SetFolderClosed(string uid, bool closed)
    {
        // Add and Remove return false when the set already had that state, and then nothing is
        // stored; otherwise the whole set is written as a JSON array.
        if (closed ? !ClosedFolders.Add(uid) : !ClosedFolders.Remove(uid)) return;
        Defaults.SetNode("closedFolders", new JsonArray(ClosedFolders.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray()));
    }

    // --- Document operations ---

    public async Task EmptyTrash()
    {
        if (!await Confirm(L10n.T("mac.trash.confirm"),
                L10n.T("library.confirm.delete_body"), L10n.T("mac.trash.empty"))) return;
        // The list is copied first because DeleteForever removes rows from Docs during the loop.
        foreach (var d in Docs.Where(d => d.DeletedAt is { }).ToList()) DeleteForever(d.Uid);
    }

    public void Trash(string uid)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        if (d == null) return;
        Store.SetMeta(uid, "deleted", true, Clock());
        // The cached row is marked in place, in Unix seconds, instead of reloading the list.
        d.DeletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Say(L10n.T("library.toast.trashed"));
        if (uid == CurrentUid)
        {
            // The next live row is opened, or a new draft when none is left.
            CurrentUid = LiveDocs.FirstOrDefault()?.Uid ?? Store.NewUid();
            LoadCurrent();
        }
        Notify();
        SyncSoon();
    }

    public void Restore(string uid)
    {
        var d = Docs.FirstOrDefault(x => x.Uid == uid);
        if (d == null) return;
        Store.SetMeta(uid, "deleted", false, Clock());
        // The restored row is cleared in place and is not opened.
        d.DeletedAt = null;
        Say(L10n.T("library.toast.restored"));
        Notify();
        SyncSoon();
    }

    // The server is asked to delete only a draft that ever reached it.
    public void DeleteForever(string uid)
    {
        // The on_server flag is read before the delete because the record no longer exists
        // afterwards.
        var reached = Store.Record(uid)?["on_server"]?.GetValue<bool>() == true;
        Store.DeleteForever(uid);
        Docs.RemoveAll(d => d.Uid == uid);
        Notify();
        if (reached && Account != null)
            _ = Quiet(() => AIWritingPal.Account.Request("DELETE", $"/docs/{uid}?forever=1"));
    }
    private static async Task Quiet(Func<Task> work)
    { try { await work(); } catch { } }

    // --- Navigation pieces ---

    // English lives at the plain path, other languages under their locale.
    public static string SiteUrl(string path)
        => AIWritingPal.Account.Origin + (L10n.Locale == "en" ? "" : "/" + L10n.Locale) + path;

    public void OpenPlan() => EditorHost.Open(SiteUrl("/membership"));

    // --- Observable state ---

    private readonly DispatcherQueue _queue;
    private DispatcherQueueTimer? _noticeTimer, _syncTimer, _prefsTimer;
    /// <summary>
    /// Stops a second SyncNow round from starting while one is running.
    /// </summary>
    private bool _syncing;
    private bool _notifyQueued;
    /// <summary>
    /// True while account preferences are applied, so SetPrefs does not queue them to be sent back.
    /// </summary>
    private bool _applyingAccountPrefs;
    private Route _routeBeforeSettings;
    private DateTime? _usageAt;
    /// <summary>
    /// Last run time per command id, for Run's repeat guard.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ranAt = new();

    // The window sets these on open.
    public Func<string, string?, string?, Task<bool>> Confirm = (a, b, c) => Task.FromResult(false);
    public Func<string, byte[], Task> SaveFile = (_, _) => Task.CompletedTask;
    public Action<bool> SetFullScreen = _ => { };
    // The screen's width, Focus mode's measure.
    public Func<double> ScreenWidth = () => 1440;
    public Action Restart = () => { };
    public Action<string>? ShowFolderMenu;

    // --- Window actions ---

    private bool _sidebarBeforeFocus;

    // Typing hides the chrome outside Focus mode; any pointer movement brings it back.
    private void SetTyping(bool on)
    {
        // In Focus mode a request to start typing is ignored; stopping is always allowed.
        if (on == Typing || InFocus && on) return;
        Typing = on;
        Notify();
    }

    // In Focus mode the chrome shown by the top edge hides again once the pointer leaves it.
    private void Pointer(int y, bool down)
    {
        SetTyping(false);
        if (InFocus && FocusChrome && y > 76) { FocusChrome = false; Notify(); }
    }

    public void ToggleFocus()
    {
        if (!InFocus)
        {
            // Entering Focus forces the document route and saves the sidebar state that LeaveFocus
            // brings back.
            Route = Route.Doc;
            SetTyping(false);
            _sidebarBeforeFocus = SidebarOpen;
            InFocus = true;
            SidebarOpen = false;
            SetFullScreen(true);
            Editor.SetFocus(true, ScreenWidth());
            Editor.Focus();
        }
        else
        {
            LeaveFocus();
            SetFullScreen(false);
        }
        Notify();
    }

    /// <summary>
    /// LeaveFocus does not leave full screen; only ToggleFocus calls SetFullScreen(false).
    /// </summary>
    public void LeaveFocus()
    {
        if (!InFocus) return;
        InFocus = false;
        FocusChrome = false;
        SidebarOpen = _sidebarBeforeFocus;
        Editor.SetFocus(false, 0);
        Notify();
    }

    public async Task Export(string format)
    {
        if (Route != Route.Doc
            || await Editor.ExportAs(format) is not { ValueKind: JsonValueKind.Object } r) return;
        // A text reply is saved as UTF-8, otherwise the base64 field is decoded; with neither,
        // nothing is saved.
        var bytes = Json.Str(r, "text") is { } text ? Encoding.UTF8.GetBytes(text) : Json.Base64(r, "base64");
        // Example: the title "Notes: May" with format md is saved as "Notes  May.md", the colon
        // having become a space.
        if (bytes != null) await SaveFile(FileBase(TitleText) + "." + format, bytes);
    }

    // Copy as Markdown, rich text or for WeChat: the editor renders, the
    // result goes to the clipboard.
    public async Task CopyMarkdown()
    {
        // This has no route check of its own; Run's CanRun supplies it. Only the text field is
        // copied.
        if (await Editor.ExportAs("md") is { } r && Json.Str(r, "text") is { } text)
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            Say(L10n.T("editor.export.copied_md"));
        }
    }
    public async Task CopyFormatted(string format)
    {
        if (Route == Route.Doc && await Editor.ExportAs(format) is { } r
            && Json.Str(r, "html") is { } html)
        {
            var package = new DataPackage(); // both types: a paste target picks its own
            package.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(html));
            package.SetText(Json.Str(r, "text") ?? "");
            Clipboard.SetContent(package);
            // Every format other than rich gets the WeChat message.
            Say(L10n.T(format switch
            {
                "rich" => "editor.export.copied_rich",
                _ => "editor.export.copied_wechat",
            }));
        }
    }

    // The part of a title that may name a file: characters Windows refuses become
    // spaces, at most eighty characters, the hint when the title is empty.
    public static string FileBase(string title, string hint = "")
    {
        // The system's invalid file name characters are joined with an explicit list of characters
        // and line breaks.
        var bad = Path.GetInvalidFileNameChars().Concat("/\\:?*\"<>|\r\n").ToHashSet();
        // Each refused character becomes a space, then the ends are trimmed and trailing dots
        // removed, e.g. "a/b." becomes "a b".
        var cleaned = new string(title.Select(c => bad.Contains(c) ? ' ' : c).ToArray()).Trim().TrimEnd('.');
        // An empty result falls back to the cleaned hint, and with no hint either to the
        // new-document text.
        if (cleaned.Length == 0)
            return hint.Length > 0
                ? FileBase(hint)
                : L10n.T("editor.new");
        return cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

    // A document as Markdown, rendered by the editor. Null when the row is gone.
    public async Task<(string Title, string Body)?> Markdown(string uid)
    {
        // Works from the stored record, so any draft can be rendered, not only the open one.
        if (Store.Record(uid) is not { } row) return null;
        if (await Editor.Call("window.awpMac.markdownFor(d)",
                ("d", (JsonNode)row)) is not { ValueKind: JsonValueKind.Object } r
            || Json.Str(r, "text") is not { } text) return null;
        return (Json.Str(r, "title") ?? "", text);
    }

    public async Task SignIn()
    {
        // A signed-in account or a sign-in already under way makes this a no-op.
        if (Account != null || SigningIn) return;
        SigningIn = true; Notify();
        try
        {
            var info = await AIWritingPal.Account.SignIn();
            await Adopt(info);
        }
        catch (ApiException e) when (e.Code == "cancelled") { }
        catch (Exception e)
        {
            Timing.Log("sign-in failed: " + e.Message);
            Say(L10n.T("mac.signin.failed"));
        }
        finally { SigningIn = false; Notify(); }
    }

    // Signing in moves the local drafts into the account's own database.
    public async Task Adopt(AccountInfo info)
    {
        await FlushEditor();
        // The editor is told there is no account while the stores are swapped, and told again once
        // the account's store is in place.
        await Editor.SetAccount(false);
        var next = OpenStore(info);
        // The drafts are moved before the old store is disposed, and the new store is assigned
        // only afterwards.
        Store.MoveDrafts(next);
        Store.Dispose();
        Store = next;
        Account = info;
        SyncStatus = SyncStatus.Synced;
        // Preference changes queued while signed out are dropped, so they are not sent to the new
        // account.
        Defaults.Remove("prefs.pending");
        // Clearing the fetch time makes the next usage refresh go to the server.
        _usageAt = null;
        ReloadList();
        await Editor.SetAccount(true);
        LoadCurrent();
        StartSyncing();
    }

    // Sign-out first flushes and syncs; with changes still unsent it stops and says so.
    public async Task ConfirmSignOut()
    {
        if (Account is not { } info) return;
        if (!await Confirm(L10n.T("mac.account.signout_confirm", "email", info.Email),
                L10n.T("mac.account.signout_body"),
                L10n.T("mac.account.signout"))) return;
        await FlushEditor();
        await SyncNow();
        // Example: with no pending changes but two drafts still needing sync, the count shown is
        // 1, since the number never goes below one.
        if (Store.PendingCount() > 0 || Store.NeedingSync().Count > 0)
        { Say(L10n.T("mac.signout.pending", null, Math.Max(Store.PendingCount(), 1))); return; }
        // A failing device delete does not stop the sign-out.
        await Quiet(() => AIWritingPal.Account.Request("DELETE", $"/devices/{info.Device}"));
        await FinishSignOut();
    }

    // The server ended the session: sync stops until the user signs in again.
    private void SignedOutByServer()
    {
        if (Account == null) return;
        // The account and its store stay in place; only syncing stops.
        SyncStatus = SyncStatus.SignedOut;
        StopSyncing();
        Notify();
    }

    // Let go of the account and reopen this device's own database.
    private async Task FinishSignOut()
    {
        // The saved account is cleared first, then sync stops and the account-bound state is
        // reset.
        AIWritingPal.Account.Clear();
        StopSyncing();
        Account = null;
        Quota = null;
        PlanName = null;
        LockedStarters = null;
        _usageAt = null;
        Here = new();
        SyncStatus = SyncStatus.Local;
        await Editor.SetAccount(false);
        Store.Dispose();
        // The device's own database is opened again and its first live draft, or a new one, is
        // shown.
        Store = OpenStore(null);
        ReloadList();
        CurrentUid = LiveDocs.FirstOrDefault()?.Uid ?? Store.NewUid();
        LoadCurrent();
    }

    private void StartSyncing()
    {
        // The timer is created once; later calls only start another round at once.
        if (_syncTimer == null)
        {
            _syncTimer = _queue.CreateTimer();
            _syncTimer.Interval = TimeSpan.FromSeconds(60);
            _syncTimer.Tick += (_, _) => SyncSoon();
            _syncTimer.Start();
        }
        SyncSoon();
    }

    /// <summary>
    /// The timer is thrown away, so the next StartSyncing creates a new one.
    /// </summary>
    private void StopSyncing() { _syncTimer?.Stop(); _syncTimer = null; }

    /// <summary>
    /// Activating the window syncs only while the sync timer is running.
    /// </summary>
    public void Activated() { if (Account != null && _syncTimer != null) SyncSoon(); }

    public void SyncSoon() => _ = SyncNow();

    // One round: preferences, remote changes page by page, the folder and meta
    // outboxes, then the drafts that still need sending.
    public async Task SyncNow()
    {
        // No round starts without an account, while one is running, or after the server has ended
        // the session.
        if (Account == null || _syncing || SyncStatus == SyncStatus.SignedOut) return;
        _syncing = true;
        SyncingNow = true;
        Notify();
        try
        {
            await SyncPrefs();
            Store.CatchUpNewFields();
            var more = true;
            while (more)
            {
                var page = await AIWritingPal.Account.Request("GET",
                    "/sync/changes?cursor=" + (Store.Kv("cursor") ?? "0"));
                if (Json.Obj(page, "docs") is { ValueKind: JsonValueKind.Array } docs)
                    foreach (var doc in docs.EnumerateArray())
                        if (Store.ApplyRemote(doc))
                            Say(L10n.T("sync.restored.elsewhere", "title",
                                Json.Str(doc, "title") is { Length: > 0 } title ? title : L10n.T("editor.new")));
                if (Json.Obj(page, "gone") is { ValueKind: JsonValueKind.Array } goneList)
                    foreach (var gone in goneList.EnumerateArray())
                        if (gone.GetString() is { } goneUid && goneUid != CurrentUid
                            && Store.ApplyGone(goneUid, RecoveredTitle) != null)
                            Say(L10n.T("sync.recovered"));
                if (Json.Obj(page, "folders") is { ValueKind: JsonValueKind.Array } folders)
                    foreach (var folder in folders.EnumerateArray()) Store.ApplyRemoteFolder(folder);
                if (Json.Obj(page, "cursor") is { ValueKind: JsonValueKind.Number } cursor)
                    Store.SetKv("cursor", cursor.GetInt64().ToString());
                more = Json.Flag(page, "more");
            }
            foreach (var (uid, field, number, text, clock) in Store.FolderOutbox())
            {
                // Folder names are sent as text, deletion as a boolean and every other field as a
                // number.
                JsonNode? value = field switch
                {
                    "name" => text ?? "",
                    "deleted" => number != 0,
                    _ => number,
                };
                await AIWritingPal.Account.Request("PATCH", "/folders/" + uid,
                    new JsonObject { [field] = value, ["clock"] = clock });
                // Each item is marked sent only after its request succeeds, so an error ends the
                // round with the rest still queued.
                Store.FolderSent(uid, field, clock);
            }
            foreach (var (uid, field, number, text, clock) in Store.MetaOutbox())
            {
                // Ranks go out as numbers, the folder as text or null, and every other meta field
                // as a boolean.
                JsonNode? value = field switch
                {
                    "pin_rank" or "folder_rank" => number,
                    "folder" => text,
                    _ => number != 0,
                };
                await AIWritingPal.Account.Request("PATCH", "/docs/" + uid + "/meta",
                    new JsonObject { [field] = value, ["clock"] = clock });
                Store.MetaSent(uid, field, clock);
            }
            ReloadList();
            // Docs is reloaded before and after SyncDocs so the list shows both the applied remote
            // changes and the sent drafts.
            var needing = Store.NeedingSync();
            if (needing.Count > 0) await Editor.SyncDocs(needing);
            ReloadList();
            PendingDrafts = Store.PendingCount();
            LastSync = DateTime.Now;
            await RefreshUsage();
        }
        catch (ApiException e) when (e.Status == 401) { SignedOutByServer(); }
        catch { }
        finally
        {
            _syncing = false;
            SyncingNow = false;
            Notify();
        }
    }

    // Usage, plan and locked starters, fetched at most every ten minutes unless forced.
    public async Task RefreshUsage(bool force = false)
    {
        if (Account == null) return;
        // Without force, a fetch is skipped while Quota is set and the last fetch is under 600
        // seconds old.
        if (!force && Quota.HasValue && _usageAt is { } at && (DateTime.UtcNow - at).TotalSeconds < 600) return;
        try
        {
            var usage = await AIWritingPal.Account.Request("GET", "/me/usage");
            _usageAt = DateTime.UtcNow;
            Quota = Json.Obj(usage, "quota");
            var plan = Json.Obj(usage, "plan");
            var name = plan is { } p ? Json.Str(p, "name") : null;
            // An empty or missing plan name keeps the previous one, and a failed request keeps all
            // the old values.
            if (name != null && name.Length > 0) PlanName = name;
            var starters = Json.Obj(usage, "starters");
            if ((starters is { } s ? Json.Obj(s, "locked") : null) is { ValueKind: JsonValueKind.Array } locked)
                LockedStarters = locked.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet();
            Notify();
        }
        catch { }
    }

    // --- Account preferences ---

    // Changes not yet accepted by the server.
    private JsonObject PendingPrefs
    {
        // A missing or non-object value reads as a new empty object, so callers must write the
        // changed object back.
        get => Defaults.Node("prefs.pending") as JsonObject ?? new JsonObject();
        // An empty object removes the stored key.
        set => Defaults.SetNode("prefs.pending", value.Count == 0 ? null : value);
    }

    private void PrefsChanged(Prefs old)
    {
        if (Account == null) return;
        var pending = PendingPrefs;
        // Each changed value is cloned before going into the pending object.
        foreach (var (key, value) in Prefs.Changes(old)) pending[key] = value?.DeepClone();
        PendingPrefs = pending;
        _prefsTimer ??= _queue.CreateTimer();
        _prefsTimer.Stop();
        _prefsTimer.Interval = TimeSpan.FromMilliseconds(500);
        _prefsTimer.IsRepeating = false;
        // The handler is removed before it is added, so it stays attached once however often
        // preferences change.
        _prefsTimer.Tick -= PushPrefsTick;
        _prefsTimer.Tick += PushPrefsTick;
        _prefsTimer.Start();
    }

    private void PushPrefsTick(DispatcherQueueTimer sender, object args) => _ = Quiet(PushPrefs);

    // A key changed again while the request was out stays pending.
    private async Task PushPrefs()
    {
        // The snapshot is taken before the request; afterwards only keys whose value has not
        // changed since are removed. Example: fontSize 16 is sent, is set to 18 meanwhile, and the
        // 18 stays pending.
        var sending = PendingPrefs;
        if (Account == null || sending.Count == 0) return;
        await AIWritingPal.Account.Request("PATCH", "/me/prefs", sending);
        var pending = PendingPrefs;
        foreach (var (key, value) in sending)
            if (pending[key]?.ToJsonString() == value?.ToJsonString()) pending.Remove(key);
        PendingPrefs = pending;
    }

    private async Task SyncPrefs()
    {
        await PushPrefs();
        var reply = await AIWritingPal.Account.Request("GET", "/me/prefs");
        // Remote preferences are applied only when nothing is pending, so unsent local changes are
        // not overwritten.
        if (PendingPrefs.Count > 0 || Json.Obj(reply, "prefs") is not { ValueKind: JsonValueKind.Object } remote) return;
        if (JsonNode.Parse(remote.GetRawText()) is not JsonObject obj) return;
        var merged = Prefs.Merging(obj);
        if (merged == Prefs) return;
        // The flag wraps SetPrefs so the merged result is not queued to be sent back.
        _applyingAccountPrefs = true;
        SetPrefs(merged);
        _applyingAccountPrefs = false;
    }

    // --- Feedback ---

    public event Action? FeedbackRequested;
    // Signed in, feedback is sent from the app; otherwise the contact page opens.
    public void Feedback()
    {
        // Without an account the contact page opens instead of the in-app form.
        if (Account == null) { EditorHost.Open(SiteUrl("/contact?topic=desktop")); return; }
        FeedbackRequested?.Invoke();
    }

    public async Task SendFeedback(string message) => await AIWritingPal.Account.Request(
        "POST", "/me/feedback", new JsonObject
        { ["message"] = message, ["client"] = "windows",
            ["version"] = Updater.Version, ["os"] = "Windows " + Environment.OSVersion.Version,
            ["locale"] = L10n.Locale });

    // Does nothing in Focus mode.
    public void ToggleSidebar() { if (!InFocus) { SidebarOpen = !SidebarOpen; Notify(); } }

    /// <summary>
    /// Closing returns focus to the editor on the document route.
    /// </summary>
    public void ClosePalette() { if (ShowPalette) { ShowPalette = false; Notify(); if (Route == Route.Doc) Editor.Focus(); } }
    public void CloseShortcuts() { if (ShowShortcuts) { ShowShortcuts = false; Notify(); if (Route == Route.Doc) Editor.Focus(); } }

    public void SetPrefs(Prefs next)
    {
        // An equal value does nothing; otherwise it is saved, passed to the editor and, unless it
        // came from the account, queued for sending.
        if (next == Prefs) return;
        var old = Prefs;
        Prefs = next; Prefs.Save(); Editor.SetPrefs(Prefs);
        if (!_applyingAccountPrefs) PrefsChanged(old);
        Notify();
    }
    public void SetKeepRunning(bool on)
    { KeepRunning = on; Defaults.Set("keepRunning", on); Notify(); }

    public void Say(string text, Action? undo = null)
    {
        Notice = text;
        NoticeUndo = undo;
        Notify();
        // A new notice replaces the old one and restarts the timer: four seconds, or six when
        // there is an undo.
        _noticeTimer ??= _queue.CreateTimer();
        _noticeTimer.Stop();
        _noticeTimer.Interval = TimeSpan.FromSeconds(undo == null ? 4 : 6);
        _noticeTimer.IsRepeating = false;
        // The handler is removed before it is added, so it stays attached once.
        _noticeTimer.Tick -= NoticeDone;
        _noticeTimer.Tick += NoticeDone;
        _noticeTimer.Start();
    }
    private void NoticeDone(DispatcherQueueTimer _, object __) { Notice = null; NoticeUndo = null; Notify(); }
    public void DismissNotice() { Notice = null; NoticeUndo = null; Notify(); }
    /// <summary>
    /// The undo is read before the dismiss, which clears it.
    /// </summary>
    public void UndoNotice() { var undo = NoticeUndo; DismissNotice(); undo?.Invoke(); }

    // A new language takes effect on restart; the reading position is kept.
    public async Task ChooseLanguage(string? code)
    {
        // Choosing the language already in use does nothing.
        if (code == L10n.Choice) return;
        if (!await Confirm(L10n.T("mac.lang.confirm", new Dictionary<string, string>
                { ["app"] = L10n.T("brand.name"), ["language"] = L10n.Name(code ?? L10n.System) }), L10n.T("mac.lang.confirm_body"),
                L10n.T("mac.lang.reopen"))) return;
        // The reading position is saved for StartEditor to restore after the restart.
        if (Route == Route.Doc && await Editor.Call("window.awpMac.place()") is { ValueKind: JsonValueKind.Object } at)
            Defaults.SetNode("resume", JsonNode.Parse(at.GetRawText()));
        await FlushEditor();
        L10n.Set(code);
        Restart();
    }

    // Quitting waits at most one second for the editor to flush.
    public async Task PrepareToQuit()
    {
        Timing.Mark("quit");
        // Whichever finishes first ends the wait, and any exception is swallowed, so quitting is
        // never blocked.
        try { await Task.WhenAny(FlushEditor(), Task.Delay(1000)); } catch { }
        Timing.Mark("quit.done");
    }
}
}
