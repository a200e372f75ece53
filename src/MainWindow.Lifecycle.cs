/*
 * Manages the main window's lifecycle: showing it from the tray, restoring and saving its
 * placement in the Defaults store, and deciding whether a close hides to the tray or quits.
 * OnClosing and Quit share the _closing and _quit flags, and Quit sets _closing only after its
 * saves, so the close that Application.Exit raises passes through OnClosing untouched. The rest
 * builds text-described keyboard accelerators that run model commands, lists menus as text, and
 * forwards notice, theme, activation and presenter events to the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace AIWritingPal;

public sealed partial class MainWindow : Window
{
    /// <summary>Shows the window from the tray, restores it if minimized and brings it to the front.</summary>
    public void BringToFront()
    {
        AppWindow.Show();
        _tray.Hide();
        // A window started hidden is activated on its first show only; clearing _startedHidden
        // makes later shows skip this.
        if (_startedHidden)
        {
            _startedHidden = false;
            Activate();
        }
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        SetForegroundWindow(Hwnd);
    }

    /// <summary>Restores the saved size, position and maximized state, or centers a default size
    /// when the saved one does not fit the work area.</summary>
    void RestorePlacement()
    {
        // Missing saved values become 0, which fails the minimum check below and leads to the
        // centered default.
        var w = (int)Defaults.Number("window.w").GetValueOrDefault();
        var h = (int)Defaults.Number("window.h").GetValueOrDefault();
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // For example, a saved 1400×900 size on a 1366×728 work area is too wide, so the default
        // is used.
        if (w < 480 || h < 360 || w > work.Width || h > work.Height)
        {
            // The default is 1180×780 DIPs scaled to pixels: at 144 DPI the scale is 1.5, giving
            // 1770×1170, which is then capped to the work area minus 40 px and centered.
            var scale = GetDpiForWindow(Hwnd) / 96d;
            w = Math.Min((int)(1180 * scale), work.Width - 40);
            h = Math.Min((int)(780 * scale), work.Height - 40);
            AppWindow.Resize(new SizeInt32(w, h));
            AppWindow.Move(new PointInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2));
        }
        else
        {
            AppWindow.Resize(new SizeInt32(w, h));
            // Missing coordinates fall back to 40 px in from the work area's corner.
            var x = (int)(Defaults.Number("window.x") ?? work.X + 40);
            var y = (int)(Defaults.Number("window.y") ?? work.Y + 40);
            // The saved corner is used only if it lies no more than 8 px left of or above the work
            // area and leaves at least 100 px of it to the right and below; otherwise the window
            // keeps the position the system gave it.
            if (x >= work.X - 8 && y >= work.Y - 8 && x < work.X + work.Width - 100 && y < work.Y + work.Height - 100)
                AppWindow.Move(new PointInt32(x, y));
            if (Defaults.Bool("window.max").GetValueOrDefault() && AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
        }
        // Debug runs use a fixed rectangle, and SavePlacement skips saving in that mode so this
        // never overwrites the stored placement.
        if (DebugScript.Asked)
            AppWindow.MoveAndResize(new RectInt32(20, 20, 1180, 780));
    }

    /// <summary>Saves whether the window is maximized and, when it is neither maximized nor
    /// minimized, its size and position.</summary>
    void SavePlacement()
    {
        // Full-screen and debug layouts are not stored.
        if (DebugScript.Asked || _fullScreen) return;
        var max = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
        Defaults.Set("window.max", max);
        // A maximized or minimized window's bounds are not its normal ones, so only the flag is
        // written and the last normal bounds are kept.
        if (max || AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized }) return;
        Defaults.Set("window.w", (double)AppWindow.Size.Width);
        Defaults.Set("window.h", (double)AppWindow.Size.Height);
        Defaults.Set("window.x", (double)AppWindow.Position.X);
        Defaults.Set("window.y", (double)AppWindow.Position.Y);
    }

    /// <summary>Closing hides to the tray when the app keeps running, otherwise quits.</summary>
    async void OnClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        // After Quit has set _closing, the close is not cancelled and exit proceeds.
        if (_closing) return;
        // Cancel must be set before the first await, since the event's outcome is read when the
        // handler yields; the saves then run while the window stays open.
        e.Cancel = true;
        SavePlacement();
        await SaveLaunchSnapshot();
        await _model.PrepareToQuit();
        // _quit forces a real exit even when the app is set to keep running.
        if ((_model.KeepRunning || LoginItem.IsOn) && !_quit)
        {
            // Focus mode is left before hiding so the window is not hidden mid-focus.
            if (_model.InFocus) _model.ToggleFocus();
            AppWindow.Hide();
            _tray.Show(L10n.T("brand.name"));
            return;
        }
        Quit();
    }

    public async void Quit()
    {
        if (_closing) return;
        _quit = true;
        SavePlacement();
        await SaveLaunchSnapshot();
        await _model.PrepareToQuit();
        // Set after the awaits so that the closing event raised by Exit is let through by
        // OnClosing.
        _closing = true;
        _tray.Dispose();
        Application.Current.Exit();
    }

    static Guid _dataTransferManagerIid = new(0xA5CAEE9B, 0x8708, 0x49D1, 0x8D, 0x36, 0x67, 0xD2, 0x5A, 0x8D, 0xA0, 0x0C);

    /// <summary>Lists a menu's entries as text lines, submenus indented under their title, with
    /// shortcuts and disabled entries marked.</summary>
    internal static IEnumerable<string> ItemList(IList<MenuFlyoutItemBase> items, string indent)
    {
        // Submenus recurse with two more spaces of indent, giving lines like "File ▸", "  Open
        // [Ctrl+O]", "  Save (off)"; entries that are not menu items, separators or submenus are
        // skipped.
        foreach (var item in items)
        {
            if (item is MenuFlyoutSeparator) { yield return indent + "—"; continue; }
            if (item is MenuFlyoutSubItem sub) { yield return indent + sub.Text + " ▸"; foreach (var x in ItemList(sub.Items, indent + "  ")) yield return x; continue; }
            if (item is not MenuFlyoutItem it) continue;
            var key = it.KeyboardAcceleratorTextOverride;
            yield return indent + it.Text + (key is { Length: > 0 } ? " [" + key + "]" : "") + (it.IsEnabled ? "" : " (off)");
        }
    }

    /// <summary>The display's width in DIPs.</summary>
    double WorkWidth()
    {
        // OuterBounds is in physical pixels, so it is divided by Scale; 2560 px at a Scale of 2
        // gives 1280.
        var px = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).OuterBounds.Width;
        return px / Scale;
    }

    /// <summary>A tap dismisses the notice unless it offers an undo.</summary>
    void OnNoticeTapped(object sender, TappedRoutedEventArgs e)
    {
        // While an undo is offered, taps are ignored so the notice stays until the link or the
        // model dismisses it.
        if (_model.NoticeUndo == null) _model.DismissNotice();
    }

    /// <summary>The notice's undo link.</summary>
    void OnNoticeUndo(object sender, RoutedEventArgs e)
    {
        _model.UndoNotice();
    }

    /// <summary>Shows a folder's menu below the title button, left-aligned to it.</summary>
    void ShowFlyout(string uid)
    {
        var flyout = new MenuFlyout();
        foreach (var built in FolderItems(uid)) flyout.Items.Add(built);
        flyout.ShowAt(_titleButton, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
    }

    /// <summary>A theme change clears the cached theme key and redraws.</summary>
    void OnActualThemeChanged(FrameworkElement sender, object args)
    {
        _themeKey = "";
        Refresh();
    }

    void OnActivatedAt(object sender, object args)
    {
        UpdateRegions();
    }

    /// <summary>Every activation other than a deactivation is passed on to the model.</summary>
    void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState != WindowActivationState.Deactivated)
        {
            Timing.Mark("window.activated");
            _model.Activated();
        }
    }

    void OnAppWindowChanged(AppWindow _, AppWindowChangedEventArgs e)
    {
        // When the presenter leaves full screen by any route, the flag is cleared and the model
        // leaves focus mode.
        if (e.DidPresenterChange && _fullScreen && AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen)
        {
            _fullScreen = false;
            _model.LeaveFocus();
        }
    }

    void AddAccel(string keys, string id)
    {
        // A spec such as "mod+shift+k" treats every part but the last as a modifier; unknown
        // modifier names add nothing.
        var parts = keys.Split('+');
        var mods = VirtualKeyModifiers.None;
        foreach (var mod in parts[..^1])
        {
            mods |= mod switch
            {
                "mod" or "ctrl" => VirtualKeyModifiers.Control,
                "shift" => VirtualKeyModifiers.Shift,
                "alt" => VirtualKeyModifiers.Menu,
                _ => VirtualKeyModifiers.None
            };
        }

        var name = parts[^1];
        // Letters map to their uppercase character code, so "k" becomes VirtualKey.K; digits use
        // their character code directly.
        VirtualKey? key = name switch
        {
            "enter" => VirtualKey.Enter,
            "." => (VirtualKey)190,
            "," => (VirtualKey)188,
            "/" => (VirtualKey)191,
            "\\" => (VirtualKey)220,
            "f11" => VirtualKey.F11,
            "f2" => VirtualKey.F2,
            _ when name.Length == 1 && char.IsLetter(name[0]) => (VirtualKey)char.ToUpperInvariant(name[0]),
            _ when name.Length == 1 && char.IsDigit(name[0]) => (VirtualKey)name[0],
            _ => null
        };
        // Unrecognized key names register no accelerator.
        if (key is not { } vk) return;

        var accel = new KeyboardAccelerator { Key = vk, Modifiers = mods };
        // Marking it handled keeps the keystroke from reaching other handlers before the command
        // id runs.
        accel.Invoked += (_, e) => { e.Handled = true; _model.Run(id); };
        Root.KeyboardAccelerators.Add(accel);
    }
}
