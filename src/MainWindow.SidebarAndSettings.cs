/*
 * Builds the window's sidebar navigation and its settings page from the model's state.
 * RefreshSidebar turns that state into a string key and rebuilds SideList only when the key
 * changes; otherwise it patches just the live row's title. SettingsPage builds a new scrollable
 * stack on each call, and its controls write back through the model, the login item and the
 * updater. LoadDevices fills the _devices cache that SettingsPage reads. LoadDevices and
 * ChangeLanguage both finish by clearing _pageKey and calling _model.Notify, so the page is
 * rebuilt after their async work ends.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace AIWritingPal;

public sealed partial class MainWindow
{
    private void RefreshSidebar()
    {
        // The key holds counts, uids, titles and lengths, not the live title's text, so typing in
        // the open draft never forces a rebuild. Folder docs add only their title length, so
        // renaming one from "Draft" to "Notes" (both 5) leaves the key unchanged.
        var state = $"{_model.Route}|{_model.CurrentUid}|{_model.LiveTitle.Length > 0}|"
            + $"{_model.ListedDocs.Count}|{_model.Pinned.Count}|"
            + $"{_model.RenamingFolder}|" + string.Join(",", _model.Folders.Select(f =>
                f.Uid + ":" + f.Name + ":" + _model.ClosedFolders.Contains(f.Uid)
                + ":" + string.Join(".", _model.FolderDocs(f.Uid).Select(d => d.Uid + d.Title.Length)))) + "|"
            + string.Join(",", _model.Pinned.Concat(_model.Recent)
                .Select(d => d.Uid + ":" + d.Title + ":" + d.Excerpt.Length));
        // With an unchanged key, only the live row's title text and its accessible name are
        // updated in place.
        if (state == _sideKey)
        {
            if (_liveRow is { } live && _model.LiveTitle.Length > 0
                && live.Title.Text != _model.LiveTitle)
            {
                live.Title.Text = _model.LiveTitle;
                AutomationProperties.SetName(live.Row, _model.LiveTitle);
            }
            return;
        }
        // The key is stored before rebuilding, and the row references are dropped because Clear
        // discards the rows they pointed at.
        _sideKey = state;
        _liveRow = null;
        _pinDrop = null;
        SideList.Children.Clear();
        // "New" is highlighted only on Home with no document open. The shortcut text is null when
        // the command table has no "doc.new" entry.
        SideList.Children.Add(NavRow("\uE710", L10n.T("app.nav.new"),
            _model.Route == Route.Home && _model.Current == null, () => _model.Run("doc.new"),
            CommandTable.Get("doc.new")?.KeysDisplay));
        SideList.Children.Add(NavRow("\uE8A5", L10n.T("app.nav.drafts"), _model.Route == Route.Drafts,
            () => _model.Go(Route.Drafts), L10n.Num(_model.ListedDocs.Count)));
        SideList.Children.Add(NavRow("\uE8F1", L10n.T("app.nav.templates"), _model.Route == Route.Templates,
            () => _model.Go(Route.Templates)));
        if (_model.Pinned.Count > 0)
        {
            var pinnedLabel = GroupLabel(L10n.T("app.nav.pinned"));
            // Dropping a draft on the Pinned heading puts it first, at index 0.
            AcceptDraftDrop(pinnedLabel, (uid, _) => _model.PlacePinned(uid, 0));
            SideList.Children.Add(pinnedLabel);
            foreach (var doc in _model.Pinned)
            {
                SideList.Children.Add(DocRowButton(doc, new SideGroup.Pinned()));
            }
        }
        SideList.Children.Add(FoldersLabel());
        foreach (var folder in _model.Folders)
        {
            SideList.Children.Add(FolderRowButton(folder));
            // A closed folder shows only its header row, with no documents or empty slot.
            if (_model.ClosedFolders.Contains(folder.Uid)) continue;
            var files = _model.FolderDocs(folder.Uid);
            foreach (var doc in files)
            {
                SideList.Children.Add(DocRowButton(doc, new SideGroup.InFolder(folder.Uid)));
            }
            // An empty folder gets a drop target instead of rows. The transparent background makes
            // the whole padded border hit-testable, where a null background would not be.
            if (files.Count == 0)
            {
                var empty = Ui.Text(L10n.T("app.folder.empty"), 12.5, true, false);
                var slot = new Border { Child = empty, Padding = new Thickness(40, 6, 8, 8),
                    Background = new SolidColorBrush(Colors.Transparent) };
                AcceptDraftDrop(slot, (uid, _) => _model.MoveToFolder(uid, folder.Uid));
                SideList.Children.Add(slot);
            }
        }
        // The Recent heading always gets its drop handler. It is shown when Recent has documents,
        // or when pinned items or folders exist, so drafts can be dragged back into an empty
        // Recent. With none of these, the heading is left out.
        var recent = GroupLabel(L10n.T("app.nav.recent"));
        AcceptDraftDrop(recent, (uid, _) => _model.BackToRecent(uid));
        if (_model.Recent.Count > 0)
        {
            SideList.Children.Add(recent);
            foreach (var doc in _model.Recent)
            {
                SideList.Children.Add(DocRowButton(doc, new SideGroup.Recent()));
            }
        }
        else if (_model.Pinned.Count > 0 || _model.Folders.Count > 0)
        {
            SideList.Children.Add(recent);
        }
    }

    private static TextBlock GroupLabel(string text)
    {
        var l = Ui.Text(text, 12, true, false);
        l.Margin = new Thickness(10, 14, 0, 5);
        return l;
    }

    /// <summary>Settings: every preference goes through the model's
    /// <see cref="Prefs"/></summary>
    private FrameworkElement SettingsPage()
    {
        // p is read once to show the current values. Each callback reads _model.Prefs again, so a
        // change builds on the latest prefs rather than on this snapshot, which would undo earlier
        // changes made while the page stays open.
        var model = _model;
        var p = model.Prefs;
        var stack = new StackPanel();
        stack.Children.Add(Section(L10n.T("mac.settings.general")));
        // The empty value stands for following the system language; its label names that language.
        var langs = new List<(string Value, string Label)>
            { ("", L10n.T("mac.lang.system", "language", L10n.Name(L10n.System))) };
        langs.AddRange(L10n.All.Select(l => (l.code, l.name)));
        // A null L10n.Choice maps to "", which selects the system entry.
        stack.Children.Add(Choice(L10n.T("app.account.language"), L10n.Choice ?? "", langs.ToArray(),
            v => ChangeLanguage(v), L10n.T("win.lang.hint")));
        stack.Children.Add(Choice(L10n.T("app.account.theme"), p.Theme, Options(
            ("white", "app.theme.white"), ("warm", "app.theme.warm"),
            ("ink", "app.theme.ink"), ("system", "app.theme.system")),
            v => _model.SetPrefs(_model.Prefs with { Theme = v })));
        stack.Children.Add(Section(L10n.T("mac.settings.writing")));
        stack.Children.Add(Choice(L10n.T("editor.display.font"), p.Font, Options(
            ("serif", "editor.display.serif"), ("sans", "editor.display.sans"),
            ("mono", "editor.display.mono")),
            v => _model.SetPrefs(_model.Prefs with { Font = v })));
        stack.Children.Add(Choice(L10n.T("editor.display.size"), p.Size, Options(
            ("s", "editor.display.size_s"), ("m", "editor.display.size_m"),
            ("l", "editor.display.size_l")),
            v => _model.SetPrefs(_model.Prefs with { Size = v })));
        stack.Children.Add(Choice(L10n.T("editor.display.width"), p.Width, Options(
            ("s", "editor.display.narrow"), ("m", "editor.display.medium"),
            ("l", "editor.display.wide")),
            v => _model.SetPrefs(_model.Prefs with { Width = v })));
        stack.Children.Add(Choice(L10n.T("editor.display.paragraphs"), p.Para, Options(
            ("space", "editor.display.para_space"), ("indent", "editor.display.para_indent")),
            v => _model.SetPrefs(_model.Prefs with { Para = v })));
        stack.Children.Add(Choice(L10n.T("editor.display.typewriter"), p.TypewriterMode, Options(
            ("off", "editor.display.typewriter_off"),
            ("focus", "editor.display.typewriter_focus"),
            ("always", "editor.display.typewriter_always")),
            v => _model.SetPrefs(_model.Prefs with { TypewriterMode = v })));
        stack.Children.Add(Switch(L10n.T("editor.display.focus_paragraph"), p.FocusParagraph,
            v => _model.SetPrefs(_model.Prefs with { FocusParagraph = v })));
        stack.Children.Add(Switch(L10n.T("editor.display.show_ai"), p.ShowAuthorship,
            v => _model.SetPrefs(_model.Prefs with { ShowAuthorship = v })));
        stack.Children.Add(Section(L10n.T("win.settings.startup")));
        stack.Children.Add(Switch(L10n.T("mac.settings.keep_running"), model.KeepRunning,
            v => _model.SetKeepRunning(v), L10n.T("mac.settings.keep_running_hint")));
        stack.Children.Add(Switch(L10n.T("mac.settings.login"), LoginItem.IsOn, v => LoginItem.Set(v),
            L10n.T("mac.settings.login_hint")));
        // The auto-update switch appears only when the updater reports itself available.
        if (Updater.Available)
        {
            stack.Children.Add(Switch(L10n.T("mac.settings.auto_update"), Updater.Automatic,
                v => Updater.Automatic = v));
        }

        stack.Children.Add(Section(L10n.T("mac.settings.account")));
        // When signed in, two cards appear: identity with sign-out, which goes through
        // ConfirmSignOut, and plan with a link. When signed out, one card shows the sign-in
        // button, disabled and captioned as waiting while SigningIn is true.
        if (model.Account is { } account)
        {
            var signOut = new Button { Content = L10n.T("mac.account.signout_ask") };
            signOut.Click += (_, _) => _model.ConfirmSignOut();
            stack.Children.Add(Card(account.Name, account.Email, signOut));
            var plan = new HyperlinkButton { Content = L10n.T("mac.account.plan") + " ↗" };
            plan.Click += (_, _) => _model.OpenPlan();
            stack.Children.Add(Card(L10n.T("mac.account.signed_in"), model.PlanName, plan));
        }
        else
        {
            var signIn = new Button { Content = L10n.T("mac.account.signin"), IsEnabled = !model.SigningIn,
                Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            signIn.Click += (_, _) => _model.SignIn();
            stack.Children.Add(Card(L10n.T("mac.account.none"),
                L10n.T(model.SigningIn ? "win.signin.waiting" : "mac.account.next"), signIn));
        }

        stack.Children.Add(Section(L10n.T("mac.settings.sync")));
        if (model.Account != null)
        {
            // The button is disabled during a sync. After SyncNow completes, the device list is
            // fetched again.
            var go = new Button { Content = L10n.T(model.SyncingNow ? "mac.sync.syncing" : "mac.sync.now"),
                IsEnabled = !model.SyncingNow };
            go.Click += async (_, _) => { await _model.SyncNow(); await LoadDevices(); };
            // LastSync is converted to Unix seconds for L10n.When. The pending line appears only
            // when PendingDrafts is above zero.
            stack.Children.Add(Card(model.LastSync is { } synced
                    ? L10n.T("mac.sync.last", "when", L10n.When(((DateTimeOffset)synced).ToUnixTimeSeconds())) : L10n.T("mac.sync.never"),
                model.PendingDrafts > 0 ? L10n.T("mac.sync.pending", null, model.PendingDrafts) : null, go));
            // The flag keeps the fetch to one run. LoadDevices ends by forcing a page rebuild, so
            // fetching on every build would repeat without end.
            if (!_devicesAsked) { _devicesAsked = true; _ = LoadDevices(); }
            // _devices stays null until the first fetch returns, and then no device rows are
            // shown.
            foreach (var device in _devices ?? [])
            {
                FrameworkElement deviceAction;
                // The device whose id matches the account's own device gets a label instead of a
                // sign-out button.
                if (Json.Int(device, "id") == model.Account.Device)
                {
                    deviceAction = Ui.Text(L10n.T("mac.devices.this"), 13, true, false);
                }
                else
                {
                    var forget = new Button { Content = L10n.T("mac.devices.signout") };
                    var id = Json.Int(device, "id");
                    forget.Click += async (_, _) =>
                    {
                        // A failed DELETE is ignored, and the list is reloaded either way so the
                        // cards match the server.
                        try { await Account.Request("DELETE", "/devices/" + id); } catch { }
                        await LoadDevices();
                    };
                    deviceAction = forget;
                }
                // When last_seen_at does not parse as a date, the card has no subtitle.
                stack.Children.Add(Card(Json.Str(device, "name") ?? "",
                    Store.Date(Json.Str(device, "last_seen_at")) is { } seen ? L10n.When(seen) : null,
                    deviceAction));
            }
        }
        else
        {
            stack.Children.Add(Card(L10n.T("mac.sync.local"), null, null));
        }
        // Usage gives a row count and a byte total. The count is passed as the numeric argument of
        // the localized text, and the size is formatted by Bytes.
        var (rows, bytes) = model.Store.Usage();
        var data = new Button { Content = L10n.T("win.sync.show") };
        data.Click += (_, _) =>
        {
            try
            {
                // The "/select," argument opens the folder with the file highlighted. The path is
                // quoted so spaces survive, and launch failures are ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + _model.Store.FilePath + "\"") { UseShellExecute = true });
            }
            catch { }
        };
        stack.Children.Add(Card(L10n.T("mac.sync.data", new Dictionary<string, string> { ["size"] = Bytes(bytes) }, rows),
            null, data));

        stack.Children.Add(Section(L10n.T("mac.settings.about")));
        if (Updater.Ready is { } ready)
        {
            // A downloaded update sits at the top of About, with the one
            // button that applies it
            var apply = new Button { Content = L10n.T("win.update.restart"),
                Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            apply.Click += async (_, _) =>
            {
                // The model's quit preparation is awaited before the updater restarts the process.
                await _model.PrepareToQuit();
                Updater.Restart();
            };
            stack.Children.Add(Card(L10n.T("win.update.ready", "version", ready), null, apply));
        }
        var site = new HyperlinkButton { Content = "product-site.example" };
        site.Click += (_, _) => EditorHost.Open(AppModel.SiteUrl("/"));
        stack.Children.Add(Card(L10n.T("brand.name") + " · " + L10n.T("mac.about.version", "version", Updater.Version),
            "© 2026 Sample Works LLC", site));
        var diagnostics = new Button { Content = L10n.T("win.diagnostics.open") };
        diagnostics.Click += (_, _) =>
        {
            try
            {
                // This works like the data button, selecting the timing file in Explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + Timing.File + "\"") { UseShellExecute = true });
            }
            catch { }
        };
        stack.Children.Add(Card(L10n.T("win.diagnostics"), L10n.T("win.diagnostics.hint"), diagnostics));
        return Scroll(stack, 760);
    }

    /// <summary>
    /// From 1 MiB up, one decimal is shown: 1572864 gives "1.5 MB". Below that, the KB count is
    /// rounded down with a floor of 1: 500 gives "1 KB" and 1048575 gives "1023 KB".
    /// </summary>
    private static string Bytes(long n) => n >= 1048576
        ? $"{n / (double)1048576:0.#} MB" : $"{Math.Max(1, n / 1024)} KB";

    /// <summary>Set the language choice, drop the cached page key so the
    /// page rebuilds, and redraw the chrome so the sidebar follows too.</summary>
    private async Task ChangeLanguage(string value)
    {
        // An empty choice becomes null, which means following the system language.
        await _model.ChooseLanguage(value.Length == 0 ? null : value);
        _pageKey = "";
        _model.Notify();
    }

    /// <summary>Fetch the account's signed-in devices</summary>
    private async Task LoadDevices()
    {
        // Without an account nothing is fetched, and _devices keeps its earlier value.
        if (_model.Account == null) return;
        try
        {
            // Each element is cloned so it stays valid apart from the parsed response. A missing
            // or non-array "devices" field yields an empty list.
            _devices = Json.Obj(await Account.Request("GET", "/devices"), "devices") is { ValueKind: JsonValueKind.Array } a
                ? a.EnumerateArray().Select(d => d.Clone()).ToList() : [];
        }
        catch { _devices = []; }
        // Clearing the page key and notifying makes the settings page rebuild with the new device
        // list.
        _pageKey = "";
        _model.Notify();
    }
}
