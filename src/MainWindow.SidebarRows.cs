/*
 * Builds the rows and menus of the main window's sidebar: the folders header, navigation rows,
 * document rows, folder rows, the pin drop zone and the move-to-folder menu items. NavRow,
 * DocRowButton and FolderRowButton each lay out a content grid and pass it to RowButton, which
 * wraps it in a stretched button and adds the selected look. Every row reads its state from
 * `_model` and sends clicks, menu choices, drags and drops back to model methods. Two fields carry
 * state between calls: `_liveRow` keeps the label and row of the open document, and `_pinDrop`
 * holds the drop zone from ShowPinDrop until HidePinDrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace AIWritingPal;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Header for the folders section: the label takes the star column and the add button sits in
    /// the auto column at the right edge; the button discards the uid NewFolder returns.
    /// </summary>
    private FrameworkElement FoldersLabel()
    {
        Grid label = new();
        label.Margin = new(10, 14, 4, 3);
        label.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        label.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        TextBlock header = Ui.Text(L10n.T("app.nav.folders"), 12, true, false);
        header.VerticalAlignment = VerticalAlignment.Center;
        Button add = Ui.Subtle(Ui.Icon("\uE710", 11), L10n.T("app.folder.new"), () => _model.NewFolder());
        add.Height = 24;
        add.MinWidth = 26;
        add.Padding = new(5, 0, 5, 0);
        Grid.SetColumn(add, 1);
        label.Children.Add(header);
        label.Children.Add(add);
        return label;
    }

    /// Factored row: stretched content with a 3px accent bar on the selected row.
    private Button RowButton(UIElement content, bool selected, Action? click)
    {
        // The grid has no columns, so the bar and the content share one cell; the bar is
        // left-aligned and sits over the content's left edge, and the content is added later so it
        // draws above the bar.
        Grid layout = new();
        if (selected)
        {
            global::Microsoft.UI.Xaml.Shapes.Rectangle bar = new()
            {
                Width = 3,
                Height = 16,
                RadiusX = 1.5,
                RadiusY = 1.5,
                HorizontalAlignment = HorizontalAlignment.Left,
                Fill = Ui.Theme("TextFillColorPrimaryBrush"),
            };
            layout.Children.Add(bar);
        }

        layout.Children.Add(content);
        Button row = Ui.Subtle(layout, null, click);
        row.Height = 34;
        row.Padding = new(0);
        row.Margin = new(0, 1, 0, 1);
        // Both stretches are needed so the row spans the sidebar and the content grid fills it,
        // letting star columns push badges and pin buttons to the right edge.
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        if (selected)
        {
            // Overriding the ButtonBackground resource on this button only gives the selected row
            // a fill that the other rows don't get.
            row.Resources["ButtonBackground"] = Ui.Theme("SubtleFillColorSecondaryBrush");
        }

        return row;
    }

    /// Navigation row: glyph + text on one fixed line, with an optional badge.
    private Button NavRow(string glyph, string text, bool selected, Action? click, string? badge = null)
    {
        Grid content = new();
        content.Margin = new(12, 0, 10, 0);
        // Three columns: icon (auto), label (star) and an optional badge (auto) at the right; the
        // icon stays in column 0 by default.
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        FontIcon icon = Ui.Icon(glyph, 16);
        icon.Margin = new(0, 0, 10, 0);
        TextBlock label = Ui.Text(text, 14, false, false);
        Grid.SetColumn(label, 1);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        content.Children.Add(label);
        // Without a badge the third column has no child and collapses to zero width.
        if (badge != null)
        {
            TextBlock count = Ui.Text(badge, 12, true, false);
            Grid.SetColumn(count, 2);
            count.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(count);
        }

        Button row = RowButton(content, selected, click);
        // The accessible name is the text alone, without the badge.
        AutomationProperties.SetName(row, text);
        return row;
    }

    /// Document row: title (or preview/"New document") on the left; hovering shows the pin toggle.
    private Button DocRowButton(DocRow doc, SideGroup group)
    {
        AppModel m = _model;
        // Both conditions are required, so the selection bar only shows while a document is open;
        // the title and `_liveRow` checks below compare uids only.
        bool current = m.Route == Route.Doc && doc.Uid == m.CurrentUid;
        string title;
        bool hint;
        // Title fallback order: live title of the open document, stored title, first sentence,
        // then the localized new-document text. For example, a row with an empty Title and a
        // FirstSentence of "Hello there." shows that sentence with hint set to true. FirstSentence
        // is null-checked, while Title and LiveTitle are read through Length.
        if (doc.Uid == m.CurrentUid && m.LiveTitle.Length > 0)
        {
            title = m.LiveTitle;
            hint = false;
        }
        else if (doc.Title.Length > 0)
        {
            title = doc.Title;
            hint = false;
        }
        else if (!string.IsNullOrEmpty(doc.FirstSentence))
        {
            title = doc.FirstSentence;
            hint = true;
        }
        else
        {
            title = L10n.T("editor.new");
            hint = true;
        }

        Grid content = new();
        // Documents inside a folder are indented 36 instead of 12.
        content.Margin = new(group is SideGroup.InFolder ? 36 : 12, 0, 4, 0);
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        TextBlock label = Ui.Text(title, 14, hint, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The glyph and menu text follow the current pin state; clicking toggles the pin for this
        // document's uid.
        Button pin = Ui.Subtle(Ui.Icon(doc.Pinned ? "\uE77A" : "\uE718", 12), L10n.T(doc.Pinned ? "mac.menu.unpin" : "mac.menu.pin"), () => _model.TogglePin(doc.Uid));
        pin.Height = 26;
        pin.MinWidth = 28;
        pin.Padding = new(6, 0, 6, 0);
        // Starts collapsed; the pointer handlers below show it only while the row is hovered.
        pin.Visibility = Visibility.Collapsed;
        Grid.SetColumn(pin, 1);
        content.Children.Add(label);
        content.Children.Add(pin);

        Button row = RowButton(content, current, () => _model.Open(doc.Uid));
        // Only the open document's row is recorded; each rebuild overwrites the previous pair.
        if (doc.Uid == m.CurrentUid)
        {
            _liveRow = (label, row);
        }

        row.PointerEntered += (_, _) => pin.Visibility = Visibility.Visible;
        row.PointerExited += (_, _) => pin.Visibility = Visibility.Collapsed;

        row.ContextFlyout = DocMenu(doc, group);

        MakeDraftDraggable(row, doc.Uid, group);
        // The drop callback gets the dragged uid and whether it landed in the lower half, and
        // passes both to DropOnRow with this row's uid and group.
        AcceptDraftDrop(row, (uid, below) => _model.DropOnRow(uid, doc.Uid, group, below));

        AutomationProperties.SetName(row, title);
        // The row has no tooltip; the full title is exposed through the automation name set above.
        ToolTipService.SetToolTip(row, null);
        return row;
    }

    private FrameworkElement FolderRowButton(FolderRow folder)
    {
        AppModel m = _model;
        // A folder counts as open unless its uid is in ClosedFolders, so folders not listed there
        // start expanded.
        bool open = !m.ClosedFolders.Contains(folder.Uid);
        Grid content = new();
        content.Margin = new(8, 0, 10, 0);
        // Columns: chevron, folder glyph, name (star), document count.
        foreach (GridLength width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        {
            content.ColumnDefinitions.Add(new() { Width = width });
        }

        FontIcon chev = Ui.Icon(open ? "\uE70D" : "\uE76C", 10);
        chev.Margin = new(0, 0, 6, 0);
        chev.Opacity = 0.62;
        FontIcon glyph = Ui.Icon("\uE8B7", 15);
        glyph.Margin = new(0, 0, 8, 0);
        Grid.SetColumn(glyph, 1);
        content.Children.Add(chev);
        content.Children.Add(glyph);
        // While renaming, a plain Border is returned instead of a button, so the row has no click,
        // menu, drag or drop; the text box starts with the name, or the untitled text when the
        // name is empty.
        if (m.RenamingFolder == folder.Uid)
        {
            TextBox box = new()
            {
                Text = folder.Name.Length > 0 ? folder.Name : L10n.T("app.folder.untitled"),
                MaxLength = 120,
                Height = 28,
                MinHeight = 28,
                Padding = new(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(box, L10n.T("app.folder.name"));
            Grid.SetColumn(box, 2);

            BeginFolderRename(folder.Uid, box);
            content.Children.Add(box);
            Border editing = new() { Child = content };
            editing.Height = 34;
            editing.Margin = new(0, 1, 0, 1);
            return editing;
        }

        TextBlock name = Ui.Text(folder.DisplayName, 14, false, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 2);
        // The count is the number of entries FolderDocs returns, formatted by L10n.Num.
        TextBlock count = Ui.Text(L10n.Num(m.FolderDocs(folder.Uid).Count), 12, true, false);
        count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(count, 3);
        content.Children.Add(name);
        content.Children.Add(count);

        // Folder rows are never drawn as selected; clicking toggles open and closed.
        Button row = RowButton(content, false, () => _model.ToggleFolder(folder.Uid));
        AutomationProperties.SetName(row, folder.DisplayName);
        AutomationProperties.SetItemStatus(row, L10n.T(open ? "mac.folder.open" : "mac.folder.closed"));

        MenuFlyout flyout = new();
        // Rename sets the same state as a double tap, and Notify lets the model report the change.
        flyout.Items.Add(Ui.Item(L10n.T("app.folder.rename"), () => { _model.RenamingFolder = folder.Uid; _model.Notify(); }, "\uE8AC"));
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(Ui.Item(L10n.T("app.folder.delete"), () => _model.DeleteFolder(folder.Uid), "\uE74D"));
        row.ContextFlyout = flyout;

        // Double-tap opens the inline editor
        row.DoubleTapped += (_, e) =>
        {
            // Marked handled so the double tap doesn't also reach handlers further up.
            e.Handled = true;
            _model.RenamingFolder = folder.Uid;
            _model.Notify();
        };
        // A folder drag carries its uid; folder rows place it before or after themselves.
        row.CanDrag = true;
        row.DragStarting += (_, e) =>
        {
            e.Data.SetData(FolderFormat, folder.Uid);
            e.Data.RequestedOperation = DataPackageOperation.Move;
        };

        AcceptFolderDrop(row, folder);
        return row;
    }

    /// <summary>
    /// Shows where a drop will land: null clears the border, true draws a 2px line at the bottom
    /// and false a 2px line at the top.
    /// </summary>
    private static void Line(Control row, bool? below)
    {
        row.BorderBrush = Ui.Theme("TextFillColorPrimaryBrush");
        row.BorderThickness = below is null ? new(0) : below.Value ? new(0, 0, 0, 2) : new(0, 2, 0, 0);
    }

    /// Inserts the pin drop zone into the side list, unless it is already shown or something is pinned.
    private void ShowPinDrop()
    {
        if (_pinDrop != null || _model.Pinned.Count > 0)
        {
            return;
        }

        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        content.Children.Add(Ui.Icon("\uE718", 12));
        content.Children.Add(Ui.Text(L10n.T("app.pin.drop_here"), 13, false, false));
        // Stored in the field so HidePinDrop can remove it and a second ShowPinDrop returns early.
        Border drop = _pinDrop = new()
        {
            Child = content,
            Height = 34,
            Padding = new(12, 0, 8, 0),
            Margin = new(0, 8, 0, 4),
            CornerRadius = new(6),
            BorderThickness = new(1.5),
            BorderBrush = Ui.Theme("TextFillColorTertiaryBrush"),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        content.VerticalAlignment = VerticalAlignment.Center;
        // A draft dropped here becomes the first pinned item; the below flag is ignored.
        AcceptDraftDrop(drop, (uid, _) => _model.PlacePinned(uid, 0));
        // These handlers run after the ones AcceptDraftDrop adds. They change only the border colour,
        // not whether the drop is accepted.
        drop.DragOver += (_, _) => drop.BorderBrush = Ui.Theme("TextFillColorPrimaryBrush");
        drop.DragLeave += (_, _) => drop.BorderBrush = Ui.Theme("TextFillColorTertiaryBrush");
        // Inserted at index 3, or at the end when the list is shorter. With 2 children it goes at
        // index 2.
        SideList.Children.Insert(Math.Min(3, SideList.Children.Count), drop);
    }

    private void HidePinDrop()
    {
        if (_pinDrop is null)
        {
            return;
        }

        // Clearing the field lets a later ShowPinDrop build a new zone.
        SideList.Children.Remove(_pinDrop);
        _pinDrop = null;
    }

    private List<MenuFlyoutItemBase> FolderItems(string uid)
    {
        AppModel m = _model;
        // If no document has this uid, current stays null: no folder is marked and the remove item
        // is left out.
        DocRow? doc = m.Docs.FirstOrDefault(d => d.Uid == uid);
        string? current = doc != null ? m.FolderOf(doc) : null;
        List<MenuFlyoutItemBase> items = new();
        foreach (FolderRow folder in m.Folders)
        {
            // Each click moves the document into that folder; the folder it is already in is
            // passed with no glyph and the last flag set, and every other folder gets the folder
            // glyph.
            items.Add(Ui.Item(folder.DisplayName, () => _model.MoveToFolder(uid, folder.Uid), folder.Uid == current ? null : "\uE8B7", true, folder.Uid == current));
        }

        // With no folders, a single placeholder item with an empty action and the flag false
        // stands in.
        if (items.Count == 0)
        {
            items.Add(Ui.Item(L10n.T("app.folder.none"), () => { }, null, false));
        }

        items.Add(new MenuFlyoutSeparator());
        if (current != null)
        {
            items.Add(Ui.Item(L10n.T("app.folder.remove"), () => _model.MoveToFolder(uid, null), "\uE8B7"));
        }

        // Creates a folder and moves the document into it in one step, passing NewFolder's
        // nullable result on unchanged with the third argument true.
        items.Add(Ui.Item(L10n.T("app.folder.new"), () =>
        {
            string? folder = _model.NewFolder();
            _model.MoveToFolder(uid, folder, true);
        }, "\uE8F4"));
        return items;
    }
}
