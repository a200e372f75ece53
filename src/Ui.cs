/*
 * Static helpers that build WinUI brushes and controls with fixed styling: colors from packed
 * 0xRRGGBB values, light or dark neutral fills looked up by resource key, writing-paper palettes,
 * glyph icons, text blocks, borderless toolbar buttons and menu items. The shared Dark flag picks
 * the values Theme returns, so it has to be set before controls are built; brushes already handed
 * out keep their colors when it changes. Fill turns command ids into menu items through
 * CommandTable and an AppModel, and each click goes back to the model's Run.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace AIWritingPal;

public static class Ui
{
    /// <summary>
    /// Read on every Theme call; flipping it affects only brushes created afterwards.
    /// </summary>
    public static bool Dark;
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// The byte casts keep only the low 8 bits of each shift, so bits above the 24 color bits are
    /// dropped; 0x2C2C2C with the default alpha gives A=255 and R=G=B=0x2C.
    /// </summary>
    public static Color Hex(uint rgb, byte a = 255)
        => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static SolidColorBrush Brush(uint rgb, byte a = 255) => new(Hex(rgb, a));

    // Fluent neutral fills, chosen for the current light or dark setting.
    public static Brush Theme(string key)
    {
        // Alphas here are out of 255, so Brush(0xFFFFFF, 15) is white at about 6% opacity; keys
        // not listed fall through to the application resources and are cast to Brush.
        return key switch
        {
            "SubtleFillColorSecondaryBrush" => Dark ? Brush(0xFFFFFF, 15) : Brush(0x000000, 9),
            "SubtleFillColorTertiaryBrush" => Dark ? Brush(0xFFFFFF, 10) : Brush(0x000000, 6),
            "DividerStrokeColorDefaultBrush" => Dark ? Brush(0xFFFFFF, 21) : Brush(0x000000, 15),
            "TextFillColorPrimaryBrush" => Dark ? Brush(0xFFFFFF) : Brush(0x000000, 0xE4),
            "TextOnAccentFillColorPrimaryBrush" => Dark ? Brush(0x000000) : Brush(0xFFFFFF),
            "CardBackgroundFillColorDefaultBrush" => Dark ? Brush(0xFFFFFF, 13) : Brush(0xFFFFFF, 179),
            "CardStrokeColorDefaultBrush" => Dark ? Brush(0x000000, 25) : Brush(0x000000, 15),
            "AcrylicInAppFillColorDefaultBrush" => Dark ? Brush(0x2C2C2C) : Brush(0xF9F9F9),
            "SurfaceStrokeColorFlyoutBrush" => Dark ? Brush(0x000000, 51) : Brush(0x000000, 15),
            _ => (Brush)Application.Current.Resources[key],
        };
    }

    // (paper, ink, isDark) for a writing theme. 'system' resolves against the OS light/dark setup.
    public static (uint paper, uint ink, bool dark) Paper(string theme, bool systemDark) => theme switch
    {
        "warm" => (0xFBFAF7, 0x1F1D1A, false),
        "ink" => (0x1C1B19, 0xE9E7E3, true),
        "system" => systemDark ? (0x1C1B19u, 0xE9E7E3u, true) : (0xFFFFFFu, 0x1B1B1Bu, false),
        _ => (0xFFFFFF, 0x1B1B1B, false),
    };

    public static FontIcon Icon(string glyph, double size = 16)
        => new() { Glyph = glyph, FontFamily = Icons, FontSize = size };

    /// <summary>The pencil's glyph, as the toolbar and the quota row show it.</summary>
    public static FontIcon PencilMark(double size) => Icon("\uE70F", size);

    /// <summary>
    /// A dim block is drawn at 62% opacity, and overflowing text is cut with an ellipsis instead of
    /// wrapping.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool dim = false, bool strong = false)
        => new()
        {
            Text = text,
            FontSize = size,
            Opacity = dim ? .62 : 1,
            FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    // Square toolbar button; subtle hover, no outline.
    public static Button Subtle(object content, string? tip = null, Action? click = null)
    {
        var b = new Button
        {
            Content = content,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(9, 0, 9, 0),
            Height = 32,
            MinWidth = 34,
            CornerRadius = new CornerRadius(4),
        };
        // These overrides replace the button template's state brushes, so hover and press show the
        // subtle fills rather than the default button look; the fills are taken from Theme now, so
        // the Dark value at creation time sticks to this button.
        b.Resources["ButtonBackground"] = new SolidColorBrush(Colors.Transparent);
        b.Resources["ButtonBackgroundPointerOver"] = Theme("SubtleFillColorSecondaryBrush");
        b.Resources["ButtonBackgroundPressed"] = Theme("SubtleFillColorTertiaryBrush");
        b.Resources["ButtonBorderBrush"] = new SolidColorBrush(Colors.Transparent);
        b.Resources["ButtonBorderBrushPointerOver"] = new SolidColorBrush(Colors.Transparent);
        b.Resources["ButtonBorderBrushPressed"] = new SolidColorBrush(Colors.Transparent);
        // The tip doubles as the automation name, giving icon-only buttons a name that screen
        // readers announce.
        if (tip is not null) { ToolTipService.SetToolTip(b, tip); AutomationProperties.SetName(b, tip); }
        if (click is not null) b.Click += (_, _) => click();
        return b;
    }

    // ------ command binding (non-throwing) -------------------------------------------

    // Fills a MenuFlyout from an ordered list of command ids ("-" = separator). Unknown ids and
    // adjacent separators are skipped rather than thrown, so a bad id never kills window setup.
    public static void Fill(IList<MenuFlyoutItemBase> items, IEnumerable<string> ids, AppModel model)
    {
        foreach (var id in ids)
        {
            if (id == "-")
            {
                // A separator is added only after a non-separator, so leading and repeated
                // separators vanish; ids "-","a","-","-","b" yield a, separator, b.
                if (items.Count > 0 && items[^1] is not MenuFlyoutSeparator)
                    items.Add(new MenuFlyoutSeparator());
                continue;
            }
            var cmd = CommandTable.Get(id);
            if (cmd is null) continue;
            // Title and enabled state are read once, when the menu is built.
            var mi = new MenuFlyoutItem { Text = model.TitleOf(cmd), IsEnabled = model.CanRun(id) };
            if (CommandTable.Icons.TryGetValue(id, out var glyph))
                mi.Icon = Icon(id == "doc.pin" && model.Current?.Pinned == true ? "\uE77A" : glyph);
            // Shortcut text is shown only for commands not flagged as hints that have a display
            // string.
            if (!cmd.Hint && cmd.KeysDisplay.Length > 0) mi.KeyboardAcceleratorTextOverride = cmd.KeysDisplay;
            // The lambda captures this iteration's id, so each item runs its own command.
            mi.Click += (_, _) => model.Run(id);
            items.Add(mi);
        }
        // Drops a trailing separator, including one left when the last ids were unknown.
        if (items.Count > 0 && items[^1] is MenuFlyoutSeparator) items.RemoveAt(items.Count - 1);
    }

    public static MenuFlyoutItem Item(string text, Action click, string? glyph = null, bool enabled = true, bool check = false)
    {
        // With check set, the item is a toggle that starts checked.
        var mi = check ? new ToggleMenuFlyoutItem { IsChecked = true } : new MenuFlyoutItem();
        mi.Text = text;
        mi.IsEnabled = enabled;
        if (glyph is not null) mi.Icon = Icon(glyph);
        mi.Click += (_, _) => click();
        return mi;
    }

    public static MenuFlyoutSubItem Sub(string text, string? glyph, IEnumerable<MenuFlyoutItemBase> items)
    {
        var s = new MenuFlyoutSubItem { Text = text };
        if (glyph is not null) s.Icon = Icon(glyph);
        foreach (var i in items) s.Items.Add(i);
        return s;
    }
}
