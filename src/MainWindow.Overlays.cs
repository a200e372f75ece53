/*
 * Builds what the window lays over or beside the writing page: the command palette or the
 * shortcuts sheet in OverlayHost, the "Aa" display flyout, app-menu submenus and the extra items
 * in the page's right-click menu. RefreshOverlay rebuilds OverlayHost only when the overlay that
 * should show changes. The palette keeps its box, list, row actions and highlighted index in
 * fields. FillPalette refills them on every keystroke, AddPaletteRow registers each runnable row,
 * and MarkPaletteRow paints the row whose index is selected. Commands come from CommandTable
 * surfaces, and _model.CanRun decides whether each one is enabled.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace AIWritingPal;

public sealed partial class MainWindow
{
    /// <summary>The palette or the shortcuts sheet over the window; built again only when which one
    /// shows changes.</summary>
    private void RefreshOverlay()
    {
        var m = _model;
        // The palette wins if both flags are set; the key is null when neither overlay should
        // show.
        var key = m.ShowPalette ? "palette" : m.ShowShortcuts ? "keys" : null;
        // Returning here means a model refresh while the palette stays open keeps the typed text,
        // the list and the highlighted row.
        if (key == _overlayKey) return;
        _overlayKey = key;
        OverlayHost.Children.Clear();
        // Clearing these makes FillPalette return early and MarkPaletteRow do nothing until a new
        // palette card sets them again.
        _paletteBox = null;
        _paletteList = null;
        OverlayHost.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
        if (key == null) return;
        // A click outside the card lands on this shade and closes the overlay.
        var shade = new Border { Background = new SolidColorBrush(Colors.Transparent) };
        // Checks the palette first, with the same precedence as the key above.
        shade.Tapped += (_, _) => { if (_model.ShowPalette) _model.ClosePalette(); else _model.CloseShortcuts(); };
        OverlayHost.Children.Add(shade);
        // The shade is added first so the card sits above it and takes its own clicks.
        OverlayHost.Children.Add(key == "keys" ? ShortcutsCard() : PaletteCard());
    }

    /// <summary>The centred card an overlay sits in.</summary>
    private Border FloatingCard(FrameworkElement content, double width) => new()
    {
        Child = content, Width = width, MaxHeight = 600,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 72, 0, 24), CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        Background = Ui.Theme("AcrylicInAppFillColorDefaultBrush"),
        BorderBrush = Ui.Theme("SurfaceStrokeColorFlyoutBrush"),
        RequestedTheme = Root.ActualTheme,
    };

    /// <summary>The command palette: a box, and the commands and drafts that match it.</summary>
    private FrameworkElement PaletteCard()
    {
        // Kept in a field because FillPalette reads the query from it.
        var box = _paletteBox = new TextBox { PlaceholderText = L10n.T("app.nav.search"), Margin = new Thickness(12, 12, 12, 8) };
        _paletteList = new StackPanel { Margin = new Thickness(6, 0, 6, 8) };
        box.TextChanged += (_, _) => FillPalette();
        box.PreviewKeyDown += (_, e) =>
        {
            var count = _paletteRuns?.Count ?? 0;
            // With no runnable rows the arrow keys are not handled and fall through to the box.
            if (e.Key is VirtualKey.Down or VirtualKey.Up && count > 0)
            {
                // Adding count - 1 instead of subtracting 1 keeps the sum non-negative before the
                // modulo. With 3 rows at index 0, Up gives (0 + 2) % 3 = 2, the last row, and Down
                // from 2 gives 3 % 3 = 0.
                _paletteIndex = (_paletteIndex + (e.Key == VirtualKey.Down ? 1 : count - 1)) % count;
                MarkPaletteRow();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Enter)
            {
                // Runs the highlighted row's action. Enter is marked handled even when the list is
                // empty.
                if (count > 0) _paletteRuns![_paletteIndex]();
                e.Handled = true;
            }
        };
        // Fills the list for the empty query so the card opens with rows already in it.
        FillPalette();
        var stack = new Grid();
        stack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var scroll = new ScrollViewer { Content = _paletteList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        stack.Children.Add(box);
        stack.Children.Add(scroll);
        var card = FloatingCard(stack, 560);
        // Overrides FloatingCard's centring so the box stays in place while the list grows and
        // shrinks under it.
        card.VerticalAlignment = VerticalAlignment.Top;
        // Focus waits for Loaded, when the box is in the visual tree and can take it, so typing
        // goes straight to the search.
        card.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        return card;
    }

    /// <summary>Lists the palette surface's commands whose label matches the box, then drafts: the
    /// listed ones with no text, else the search hits with the match in bold.</summary>
    private void FillPalette()
    {
        if (_paletteBox == null || _paletteList == null) return;
        var q = _paletteBox.Text.Trim();
        _paletteList.Children.Clear();
        _paletteRuns = new();
        // Every refill puts the highlight back on the first runnable row.
        _paletteIndex = 0;
        foreach (var id in CommandTable.Surfaces.Palette)
        {
            if (CommandTable.Get(id) is not { } cmd) continue;
            var label = _model.TitleOf(cmd);
            // A command stays when the query is empty, or when either its title or its translated
            // alternate label contains the query, ignoring case in the current culture.
            if (q.Length > 0 && !label.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                && !(cmd.Alt != null && L10n.T(cmd.Alt).Contains(q, StringComparison.CurrentCultureIgnoreCase))) continue;
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            // A command that CanRun rejects is still listed, but with a null action, so its row is
            // disabled and the arrow keys skip it.
            AddPaletteRow(CommandTable.Icons.GetValueOrDefault(id, ""), text, cmd.KeysDisplay, label,
                _model.CanRun(id) ? () => { _model.ClosePalette(); _model.Run(id); } : null);
        }
        // An empty query lists up to 8 drafts from ListedDocs with empty snippets. Otherwise it
        // lists up to 8 search hits, each with its snippet.
        var drafts = q.Length == 0
            ? _model.ListedDocs.Take(8).Select(d => (d, ""))
            : _model.Store.Search(q, 8).Select(h => (h.Row, h.Snippet));
        foreach (var (d, snippet) in drafts)
        {
            var text = new TextBlock { Text = d.DisplayTitle, TextTrimming = TextTrimming.CharacterEllipsis };
            var lines = new StackPanel { Children = { text } };
            // The snippet's match sits between STX and ETX.
            if (snippet.Split('\u0002', '\u0003') is [var before, var match, var after])
            {
                var line = new TextBlock { FontSize = 12, Opacity = 0.62, TextTrimming = TextTrimming.CharacterEllipsis };
                line.Inlines.Add(new Run { Text = before });
                line.Inlines.Add(new Run { Text = match, FontWeight = FontWeights.SemiBold });
                line.Inlines.Add(new Run { Text = after });
                lines.Children.Add(line);
            }
            var uid = d.Uid;
            // Draft rows always get an action, so they are always runnable.
            AddPaletteRow("\uE8A5", lines, "", d.DisplayTitle, () => { _model.ClosePalette(); _model.Open(uid); });
        }
        MarkPaletteRow();
    }

    private void AddPaletteRow(string glyph, FrameworkElement body, string keys, string name, Action? run)
    {
        var content = new Grid { ColumnSpacing = 10, Margin = new Thickness(10, 6, 10, 6) };
        content.ColumnDefinitions.Add(new() { Width = new GridLength(20) });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(Ui.Icon(glyph, 14));
        Grid.SetColumn(body, 1);
        content.Children.Add(body);
        var shortcut = Ui.Text(keys, 12, true);
        shortcut.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(shortcut, 2);
        content.Children.Add(shortcut);
        // The row is built around the three-column grid of icon, body and shortcut text.
        var row = Ui.Subtle(content, null, run);
        // NaN means auto height, so a two-line draft row is as tall as its content.
        row.Height = double.NaN;
        row.Padding = new Thickness(0);
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // A disabled row is never given a Tag, so MarkPaletteRow can never highlight it.
        row.IsEnabled = run != null;
        // The row's place among the runnable ones, which Up, Down and Enter move through.
        if (run != null) { row.Tag = _paletteRuns!.Count; _paletteRuns.Add(run); }
        // The row's content is a grid, so this gives screen readers the plain label instead.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, name);
        _paletteList!.Children.Add(row);
    }

    private void MarkPaletteRow()
    {
        // Every row is repainted each time, which clears the old highlight. Only the row whose Tag
        // equals _paletteIndex gets the fill.
        foreach (var row in _paletteList?.Children.OfType<Button>() ?? [])
            row.Background = row.Tag is int i && i == _paletteIndex
                ? Ui.Theme("SubtleFillColorSecondaryBrush") : new SolidColorBrush(Colors.Transparent);
        // Scrolls the list so that a row reached with the arrow keys stays in view.
        _paletteList?.Children.OfType<Button>().FirstOrDefault(row => row.Tag is int i && i == _paletteIndex)?.StartBringIntoView();
    }

    /// <summary>The "Aa" flyout: the page's display choices.</summary>
    private Flyout DisplayFlyout()
    {
        // Each control starts from the current prefs.
        var p = _model.Prefs;
        var box = new StackPanel { Width = 300, Spacing = 12 };
        box.Children.Add(Ui.Text(L10n.T("editor.display.title"), 15, strong: true));
        // Each lambda returns a copy of the prefs with one field set to the chosen value.
        AddChoiceRow(box, "editor.display.font", p.Font, Options(("serif", "editor.display.serif"),
            ("sans", "editor.display.sans"), ("mono", "editor.display.mono")), (q, v) => q with { Font = v });
        AddChoiceRow(box, "editor.display.size", p.Size, Options(("s", "editor.display.size_s"),
            ("m", "editor.display.size_m"), ("l", "editor.display.size_l")), (q, v) => q with { Size = v });
        AddChoiceRow(box, "editor.display.width", p.Width, Options(("s", "editor.display.narrow"),
            ("m", "editor.display.medium"), ("l", "editor.display.wide")), (q, v) => q with { Width = v });
        AddChoiceRow(box, "editor.display.paragraphs", p.Para, Options(("space", "editor.display.para_space"),
            ("indent", "editor.display.para_indent")), (q, v) => q with { Para = v });
        AddChoiceRow(box, "editor.display.typewriter", p.TypewriterMode, Options(("off", "editor.display.typewriter_off"),
            ("focus", "editor.display.typewriter_focus"), ("always", "editor.display.typewriter_always")),
            (q, v) => q with { TypewriterMode = v });
        var focus = new ToggleSwitch { Header = L10n.T("editor.display.focus_paragraph"), IsOn = p.FocusParagraph };
        focus.Toggled += Focus_Toggled;
        var authorship = new ToggleSwitch { Header = L10n.T("editor.display.show_ai"), IsOn = p.ShowAuthorship };
        authorship.Toggled += Authorship_Toggled;
        box.Children.Add(focus);
        box.Children.Add(authorship);
        return new Flyout { Content = box };
    }

    /// <summary>A submenu of the app menu, filled from one command surface.</summary>
    private MenuFlyoutSubItem ByCategory(string title, string[] ids)
    {
        var sub = new MenuFlyoutSubItem { Text = title };
        // Ui.Fill builds the menu items for these ids using the model.
        Ui.Fill(sub.Items, ids, _model);
        return sub;
    }

    /// <summary>Appends the context surface's commands to the page's own menu.</summary>
    private void ExtendContextMenu(CoreWebView2ContextMenuRequestedEventArgs e, CoreWebView2Environment env)
    {
        // This leading separator divides the page's own items from the app's commands.
        e.MenuItems.Add(env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
        foreach (var id in CommandTable.Surfaces.Context)
        {
            // A "-" in the surface stands for a separator, not a command.
            if (id == "-")
            {
                e.MenuItems.Add(env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
                continue;
            }
            if (CommandTable.Get(id) is not { } cmd) continue;
            var item = env.CreateContextMenuItem(_model.TitleOf(cmd), null, CoreWebView2ContextMenuItemKind.Command);
            // Enabled state is read once, as the menu opens.
            item.IsEnabled = _model.CanRun(id);
            item.CustomItemSelected += (_, _) => _model.Run(id);
            e.MenuItems.Add(item);
        }
    }
}
