/*
 * Builds the main window's page content: a keyboard shortcuts overlay card, and the Drafts,
 * Templates and Settings pages chosen by the model's route. RefreshPage turns the state each route
 * depends on into a key string and compares it with `_pageKey`. It rebuilds the page only when
 * that key changes, and for Drafts it can refill just the list through FillDrafts. DraftsPage
 * builds the filter bar and assigns `_draftsList` and `_emptyTrash`, which FillDrafts then fills
 * and shows or hides. Filter and folder handlers clear `_pageKey`, and the search box only updates
 * `_draftsQuery`, so the two paths end in different kinds of redraw.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace AIWritingPal;

public sealed partial class MainWindow
{
    /// <summary>Keyboard reference; every row runs through the shared command set.</summary>
    private FrameworkElement ShortcutsCard()
    {
        var all = new StackPanel { Margin = new Thickness(24, 0, 24, 8) };
        var first = true;
        // Rows follow the key order of `CommandTable.Surfaces`; a "-" entry becomes a 14-pixel
        // spacer, and ids with no command are skipped without a row.
        foreach (var id in CommandTable.Surfaces.Keys)
        {
            if (id == "-")
            {
                all.Children.Add(new Border { Height = 14 });
                continue;
            }
            if (CommandTable.Get(id) is not { } cmd) continue;
            // Only the first real row gets no top gap; every later row is pushed down 7 pixels.
            var row = new Grid { Margin = new Thickness(0, first ? 0 : 7, 0, 0), ColumnSpacing = 16 };
            first = false;
            // Keys sit right-aligned in a fixed 150-pixel column, so labels in the star column
            // line up across rows.
            row.ColumnDefinitions.Add(new() { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var keys = new TextBlock
            {
                Text = cmd.KeysDisplay, FontFamily = new("Cascadia Mono, Consolas"),
                FontSize = 13, Opacity = 0.62, HorizontalAlignment = HorizontalAlignment.Right,
            };
            var label = Ui.Text(L10n.T(cmd.Label), 14);
            Grid.SetColumn(label, 1);
            row.Children.Add(keys);
            row.Children.Add(label);
            all.Children.Add(row);
        }
        var title = new TextBlock
        {
            Text = L10n.T("mac.menu.keys"), FontSize = 16, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 12),
        };
        var close = new Button
        {
            Content = L10n.T("app.action.close"), HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14), Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        close.Click += (_, _) => _model.CloseShortcuts();
        var stack = new Grid();
        stack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The middle star row takes the space left after the auto-sized title and close button, so
        // only the shortcut list scrolls.
        stack.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        stack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var scroll = new ScrollViewer
        {
            Content = all, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scroll, 1);
        Grid.SetRow(close, 2);
        stack.Children.Add(title);
        stack.Children.Add(scroll);
        stack.Children.Add(close);
        var card = FloatingCard(stack, 480);
        // A fixed height of 540 keeps the card the same size however many shortcuts are listed,
        // and the ScrollViewer absorbs any overflow.
        card.Height = 540;
        card.VerticalAlignment = VerticalAlignment.Top;
        // Focus has to land on the close button when the overlay opens,
        // or typing goes to the page behind.
        card.Loaded += (_, _) => close.Focus(FocusState.Programmatic);
        return card;
    }

    private void RefreshPage()
    {
        var m = _model;
        // Leaving `_pageKey` empty on the capture route means the next non-capture route can never
        // match it, so that page is always rebuilt.
        if (m.Route == Route.Capture) { _pageKey = ""; _devicesAsked = false; return; }
        // Each folder adds Uid plus Name, so renaming a folder changes this string and forces a
        // full Drafts rebuild below.
        var folders = string.Join(",", m.Folders.Select(f => f.Uid + f.Name));
        var key = m.Route switch
        {
            Route.Drafts => $"d|{m.DraftsFilter}|{m.DraftsFolder}|{_draftsQuery}|" +
                folders + "|" +
                string.Join(",", m.Docs.Select(d => d.Uid + d.Title.Length + d.Pinned + d.Archived + d.Folder + d.FolderKey + (d.DeletedAt == null) + d.UpdatedAt)),
            Route.Templates => $"t|{m.Account == null}|{string.Join(",", m.LockedStarters ?? new HashSet<string>())}",
            _ => $"s|{Updater.Ready}|{m.Prefs}|{m.KeepRunning}|{m.Account?.Email}|{m.SigningIn}|{m.LastSync}|{m.PendingDrafts}|{m.SyncingNow}|{_devices?.Count}",
        };
        // An unchanged key leaves the existing controls in place, along with their focus and
        // scroll position.
        if (key == _pageKey) return;
        // While a text box has focus only the list is refilled, so the box being typed into lives on,
        // unless the folders changed: the picker is built from them.
        var refillOnly = m.Route == Route.Drafts && _pageKey.StartsWith("d|") && FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox && folders == _pageFolders;
        _pageKey = key;
        _pageFolders = folders;
        // Refilling needs a list from an earlier DraftsPage; with no list yet it falls through to
        // a full build.
        if (refillOnly && _draftsList != null) { FillDrafts(); return; }
        // A full rebuild throws the old page away; DraftsPage then reassigns `_draftsList` and
        // `_emptyTrash` to the new controls.
        PageHost.Children.Clear();
        PageHost.Children.Add(m.Route switch
        {
            Route.Drafts => DraftsPage(),
            Route.Templates => TemplatesPage(),
            _ => SettingsPage(),
        });
    }

    // ---- library ----------------------------------------------------------

    private static ScrollViewer Scroll(FrameworkElement content, double maxWidth)
    {
        // The passed element itself is changed, getting a width cap, left alignment and page
        // margins.
        content.MaxWidth = maxWidth;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.Margin = new Thickness(28, 8, 28, 28);
        // With horizontal scrolling disabled, the content is measured at the viewer's width, so
        // text wraps instead of running sideways.
        return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
    }

    private FrameworkElement DraftsPage()
    {
        var m = _model;

        var bar = new Grid { Margin = new Thickness(28, 8, 28, 10) };
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var (filter, key) in new[] { (DraftsFilter.All, "library.filter.all"), (DraftsFilter.Pinned, "library.filter.pinned"), (DraftsFilter.Archived, "library.filter.archived"), (DraftsFilter.Trash, "library.filter.trash") })
        {
            var b = new ToggleButton { Content = L10n.T(key), IsChecked = m.DraftsFilter == filter, Height = 32 };
            // Clearing `_pageKey` forces a full rebuild, so the toggles' checked states and the
            // folder picker match the new filter.
            b.Click += (_, _) => { _model.DraftsFilter = filter; _pageKey = ""; _model.Notify(); };
            seg.Children.Add(b);
        }
        var search = new TextBox { PlaceholderText = L10n.T("library.search"), Text = _draftsQuery, Width = 260, HorizontalAlignment = HorizontalAlignment.Right };
        // Only `_draftsQuery` changes here; because the box has focus, RefreshPage takes the
        // refill-only path and this TextBox survives.
        search.TextChanged += (_, _) => { _draftsQuery = search.Text; _model.Notify(); };
        Grid.SetColumn(search, 2);

        // The folder picker is left out in Trash, and FillDrafts ignores the folder there as well.
        if (m.Folders.Count > 0 && m.DraftsFilter != DraftsFilter.Trash)
        {
            var pick = new ComboBox { Margin = new Thickness(12, 0, 0, 0), MinWidth = 140 };
            pick.Items.Add(L10n.T("library.folder.all"));
            foreach (var f in m.Folders) pick.Items.Add(f.DisplayName);
            var sel = m.DraftsFolder;
            // Item 0 is "all folders", so folder n sits at index n+1; an unknown Uid gives
            // FindIndex -1, which turns into 0 and selects "all".
            pick.SelectedIndex = sel == null ? 0 : m.Folders.FindIndex(f => f.Uid == sel) + 1;
            AutomationProperties.SetName(pick, L10n.T("app.nav.folders"));
            // An index of -1, meaning no selection, is treated like "all" and sets the folder to
            // null.
            pick.SelectionChanged += (_, _) => { _model.DraftsFolder = pick.SelectedIndex <= 0 ? null : m.Folders[pick.SelectedIndex - 1].Uid; _pageKey = ""; _model.Notify(); };
            seg.Children.Add(pick);
        }
        // The button is created for every filter but starts without a set visibility; FillDrafts
        // shows it only in Trash when there are rows.
        _emptyTrash = new Button { Content = L10n.T("mac.trash.empty"), Margin = new Thickness(12, 0, 0, 0) };
        _emptyTrash.Click += (_, _) => _model.EmptyTrash();
        seg.Children.Add(_emptyTrash);
        bar.Children.Add(seg);
        bar.Children.Add(search);

        // `_draftsList` and `_emptyTrash` must be set before FillDrafts runs, since it returns
        // early without a list and sets the button's visibility.
        _draftsList = new StackPanel();
        FillDrafts();

        var stack = new Grid();
        stack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var scroll = new ScrollViewer
        {
            Content = _draftsList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 1);
        stack.Children.Add(bar);
        stack.Children.Add(scroll);
        return stack;
    }

    private void FillDrafts()
    {
        if (_draftsList == null) return;
        var m = _model;
        var q = (_draftsQuery ?? "").Trim();
        // For the All filter with a folder and no query, FolderDocs is the base; any query
        // switches to LiveDocs, and otherwise ListedDocs is used.
        var shown = m.DraftsFilter switch
        {
            DraftsFilter.Trash => m.Docs.Where(d => d.DeletedAt != null),
            DraftsFilter.Pinned => m.Pinned,
            DraftsFilter.Archived => m.ArchivedDocs,
            _ => m.DraftsFolder is { } folder && q.Length == 0 ? m.FolderDocs(folder) : q.Length > 0 ? m.LiveDocs : m.ListedDocs,
        };
        // The chosen folder narrows every filter except the trash.
        string? only = m.DraftsFolder;
        // For Pinned and Archived this folder test is the only folder narrowing; for All with
        // FolderDocs it filters the same folder again.
        if (only != null && m.DraftsFilter != DraftsFilter.Trash)
        {
            shown = shown.Where(d => d.Folder == only);
        }
        if (q.Length > 0 && m.DraftsFilter != DraftsFilter.Trash)
        {
            // The search is capped at 200 results, so a matching draft ranked past 200 is dropped
            // even if it passes the other filters.
            var hits = m.Store.Search(q, 200).Select(s => s.Row.Uid).ToHashSet();
            shown = shown.Where(d => hits.Contains(d.Uid));
        }
        // The sequence is materialised once, so the count check and the row loop see the same
        // rows.
        var rows = shown.ToList();
        if (_emptyTrash != null)
            _emptyTrash.Visibility = m.DraftsFilter == DraftsFilter.Trash && rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _draftsList.Children.Clear();
        _draftsList.Margin = new Thickness(18, 0, 18, 24);

        if (rows.Count == 0)
        {
            var empty = new StackPanel { Spacing = 8, Margin = new Thickness(10, 80, 10, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 380 };
            // The bold title appears only for an empty list with no query; a search that finds
            // nothing shows just the message naming the query.
            if (q.Length == 0) empty.Children.Add(new TextBlock { Text = L10n.T("library.empty.title"), FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            var body = q.Length > 0 ? L10n.T("library.empty.search", "q", q) :
                L10n.T(m.DraftsFilter == DraftsFilter.Trash ? "library.empty.trash" : m.DraftsFilter == DraftsFilter.Pinned ? "library.empty.pinned" : m.DraftsFilter == DraftsFilter.Archived ? "library.empty.archived" : "library.empty.body");
            empty.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Opacity = 0.62, TextAlignment = TextAlignment.Center });
            _draftsList.Children.Add(empty);
            return;
        }

        foreach (var d in rows)
        {
            var col = new StackPanel { Spacing = 3, Margin = new Thickness(12, 9, 12, 9) };
            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Untitled drafts show DisplayTitle, and Title's length decides the two flags passed
            // to Ui.Text.
            title.Children.Add(Ui.Text(d.DisplayTitle, 14.5, d.Title.Length == 0, d.Title.Length > 0));
            if (d.Pinned) { var i = Ui.Icon("\uE718", 11); i.Opacity = 0.62; title.Children.Add(i); }
            // The archive marker is hidden for trashed drafts even when they are archived.
            if (d.Archived && d.DeletedAt == null) { var i = Ui.Icon("\uE7B8", 11); i.Opacity = 0.62; title.Children.Add(i); }
            col.Children.Add(title);
            if (d.Excerpt.Length > 0) col.Children.Add(new TextBlock { Text = d.Excerpt, Opacity = 0.62, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
            // Trashed drafts show when they were deleted, and others show their last update,
            // followed by the word count.
            col.Children.Add(Ui.Text($"{L10n.When(d.DeletedAt ?? d.UpdatedAt)} · {L10n.T("library.words", null, d.Words)}", 12, true));

            var row = Ui.Subtle(col, click: () => _model.Open(d.Uid));
            // NaN height lets each row grow to fit its title, excerpt and meta line.
            row.Height = double.NaN;
            row.Padding = new Thickness(0);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.ContextFlyout = DocMenu(d);
            // Only drafts that are not in the trash can be dragged.
            if (d.DeletedAt == null) MakeDraftDraggable(row, d.Uid, null);
            AutomationProperties.SetName(row, d.DisplayTitle);
            _draftsList.Children.Add(row);
        }
    }
}
