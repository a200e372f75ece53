/*
 * Builds parts of the main window's UI in code: a templates page of starter cards grouped by
 * category, and reusable settings rows. TemplatesPage reads the model's account and locked-starter
 * set to choose its lead text and group order, and each card click hands its starter to
 * `_model.Start`. `Card` lays out a label, an optional hint and an optional control as one
 * bordered row. `Choice` and `Switch` put a ComboBox or ToggleSwitch into that row and report user
 * changes through a setter callback. `Options` turns id/key pairs into id/localized-name pairs for
 * `Choice`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AIWritingPal;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static AIWritingPal.L10n;
using static AIWritingPal.Ui;
using Point = Windows.Foundation.Point;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AIWritingPal;

public sealed partial class MainWindow : Window
{
    private FrameworkElement TemplatesPage()
    {
        var m = _model;
        var panel = new StackPanel { Spacing = 26 };
        panel.Children.Add(new TextBlock
        {
            Text = m.Account == null ? T("mac.templates.signin") : T("starter.page_lead"),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.62, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        // A null locked set is treated as empty, so no group counts as fully locked.
        var locked = m.LockedStarters ?? new HashSet<string>();
        // OrderBy is stable, so the catalogue order is kept except that groups whose every starter
        // slug is locked get key 1 and move to the end. `All` is true for an empty group, so a
        // group with no items also sorts last.
        foreach (var (group, starters) in
                 StarterCatalogue.Groups.OrderBy(g => g.Items.All(s => locked.Contains(s.Slug)) ? 1 : 0))
        {
            var section = new StackPanel { Spacing = 10 };
            section.Children.Add(new TextBlock
            {
                Text = T("starter.group." + group), FontSize = 16, FontWeight = FontWeights.SemiBold,
            });
            // Cells are a fixed 280 by 98, so a long title or description cannot stretch a card;
            // the cards wrap row by row.
            var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 280, ItemHeight = 98 };
            foreach (var s in starters)
            {
                var content = new StackPanel { Spacing = 5, Margin = new Thickness(14, 10, 14, 10) };
                var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                title.Children.Add(Ui.Text(s.Title, 14, false, true));
                // Pro starters get a small badge after the title.
                if (s.Pro)
                {
                    title.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 2),
                        Background = Theme("SubtleFillColorTertiaryBrush"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = T("starter.pro"), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Opacity = 0.75 },
                    });
                }
                content.Children.Add(title);
                content.Children.Add(new TextBlock
                {
                    Text = s.About, FontSize = 13, Opacity = 0.62,
                    TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var card = new Button
                {
                    Content = content, Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(6),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Top,
                };
                // Each card's handler captures its own `s`, because a C# foreach variable is fresh
                // on every iteration. The handler does not check the locked set.
                card.Click += (_, _) => _model.Start(s);
                // The accessible name adds the pro label after the title, such as "Title, "
                // followed by the localized pro label, so screen readers announce the badge.
                AutomationProperties.SetName(card, s.Title + (s.Pro ? ", " + T("starter.pro") : ""));
                AutomationProperties.SetHelpText(card, s.About);
                grid.Children.Add(card);
            }
            section.Children.Add(grid);
            panel.Children.Add(section);
        }
        panel.Children.Add(new TextBlock
        {
            Text = T("starter.have_draft"), TextWrapping = TextWrapping.Wrap, Opacity = 0.62,
            MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left,
        });
        return Scroll(panel, 1100);
    }

    private static TextBlock Section(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(2, 18, 0, 6),
    };

    /// <summary>
    /// Builds a two-column row: the text takes the star column, and the control takes the
    /// auto-sized column at the right. A null or empty hint is omitted, and a null control leaves a
    /// label-only row.
    /// </summary>
    private static Border Card(string label, string? hint, FrameworkElement? control)
    {
        var grid = new Grid { MinHeight = 48 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 12, 6) };
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(hint))
            text.Children.Add(new TextBlock { Text = hint, FontSize = 12, Opacity = 0.62, TextWrapping = TextWrapping.Wrap });
        grid.Children.Add(text);
        if (control != null)
        {
            // This changes the caller's control directly, setting its alignment and placing it in
            // column 1.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return new Border
        {
            Child = grid, Padding = new Thickness(16, 4, 12, 4),
            Margin = new Thickness(0, 0, 0, 3), CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Background = Theme("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Theme("CardStrokeColorDefaultBrush"),
        };
    }

    private Border Choice(string label, string current, (string id, string name)[] options,
                          Action<string> set, string? hint = null)
    {
        var box = new ComboBox { MinWidth = 150 };
        foreach (var o in options) box.Items.Add(new ComboBoxItem { Content = o.name, Tag = o.id });
        // FindIndex returns -1 when `current` matches no option id, and Max clamps that to 0. The
        // first option is then shown, but `set` is not called for it.
        box.SelectedIndex = Math.Max(0, Array.FindIndex(options, o => o.id == current));
        // The handler is attached after the initial selection, so building the row never calls
        // `set`.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem { Tag: string id } && id != current)
            {
                // The captured `current` is updated, so selecting the item that is already current
                // again does not call `set` a second time.
                current = id;
                set(id);
            }
        };
        AutomationProperties.SetName(box, label);
        return Card(label, hint, box);
    }

    private Border Switch(string label, bool on, Action<bool> set, string? hint = null)
    {
        // Empty On/Off content hides the switch's state text, so only the switch itself sits
        // beside the label.
        var toggle = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, Margin = new Thickness(0, 0, -8, 0) };
        // `IsOn` is set before this subscription, so `set` runs only on user toggles and receives
        // the new state.
        toggle.Toggled += (_, _) => set(toggle.IsOn);
        AutomationProperties.SetName(toggle, label);
        return Card(label, hint, toggle);
    }

    /// <summary>
    /// Keeps each id and replaces its key with the localized text. For example, `Options(("a",
    /// "k"))` gives `[("a", T("k"))]`.
    /// </summary>
    private static (string id, string name)[] Options(params (string id, string key)[] o)
        => o.Select(x => (x.id, T(x.key))).ToArray();
}
