/*
 * Keeps the window in step with the shared `_model`: `Refresh` reads the model and sets layout,
 * visibility and texts, then hands off to the sidebar, footer, page and overlay refreshes. At
 * launch, a saved picture of the last editor view is laid over the paper and removed by `Refresh`
 * once the editor shows; it is captured again on quit, with its document uid and scale.
 * `ApplyTheme` and `RefreshFooter` build a string key from what they show and skip work while it
 * is unchanged. `ApplyTheme` also clears the other refreshes' keys so they rebuild with new
 * brushes. The remaining methods mark title-bar controls as click-through, register keyboard
 * accelerators, and wrap dialogs, the save picker and full screen.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Windows.Storage.Pickers;

namespace AIWritingPal;

public sealed partial class MainWindow : Window, IComponentConnector
{
    // Puts the picture of the last document in place at launch, when it
    // belongs to the document that is opening. Nothing else happens here.
    private void ShowLaunchSnapshot()
    {
        // Any failure while reading the file or building the image is only logged, so launch goes
        // on without the picture.
        try
        {
            // The picture is skipped in scripted debug runs, when it was saved for a different
            // document uid, or when no file exists.
            if (DebugScript.Asked ||
                Defaults.String("snapshotUid") != _model.CurrentUid ||
                !File.Exists(SnapshotFile))
            {
                return;
            }

            // With no saved scale, 1 is used, so the pixel size is taken as the DIP size.
            var scale = Defaults.Number("snapshotScale") ?? 1;
            // The cache is bypassed because each quit rewrites the file at the same path, and a
            // cached older picture could be shown.
            var bitmap = new BitmapImage(new Uri(SnapshotFile))
            {
                CreateOptions = BitmapCreateOptions.IgnoreImageCache,
            };
            // Stretch stays None until the pixels arrive and the size is known. The image takes no
            // hits, so it never swallows clicks meant for the page.
            var snapshot = new Image
            {
                Source = bitmap,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
            };
            // The field lets Refresh remove the picture later. It also lets the ImageOpened
            // handler see whether that has already happened.
            _snapshot = snapshot;

            // The picture was taken at the scale saved with it; once its
            // pixels are here, size it in DIPs so it lands where it was.
            bitmap.ImageOpened += (_, _) =>
            {
                // If Refresh removed the picture before its pixels loaded, the field is null and
                // there is nothing to size.
                if (_snapshot != null)
                {
                    // For example, a 2400-pixel-wide capture at scale 1.5 becomes 1600 DIPs wide.
                    _snapshot.Width = bitmap.PixelWidth / scale;
                    _snapshot.Height = bitmap.PixelHeight / scale;
                    // Fill is set only after Width and Height, so the bitmap fills exactly that
                    // DIP box.
                    _snapshot.Stretch = Stretch.Fill;
                }
            };

            // PaperHost is visible only on the document route, so the picture sits where the
            // editor will appear.
            PaperHost.Children.Add(snapshot);
            Timing.Mark("snapshot.shown");
        }
        catch (Exception err)
        {
            Timing.Log("snapshot: " + err.Message);
        }
    }

    // Each quit overwrites the last picture, so the frame always matches
    // the document that is open the next time, along with the scale it
    // was taken at.
    private async Task SaveLaunchSnapshot()
    {
        // A capture is only worth keeping when a document is open with its editor showing, outside
        // focus mode and outside scripted debug runs.
        if (DebugScript.Asked ||
            _model.Route != Route.Doc ||
            _model.InFocus ||
            !_model.EditorShown)
        {
            return;
        }

        // Capturing to a temporary file keeps a failed or partial capture from replacing the
        // previous good picture.
        var tmp = SnapshotFile + ".tmp";
        // The capture races a one-second delay, so quitting is never held up longer than that.
        var done = await Task.WhenAny(_model.Editor.Snapshot(tmp), Task.Delay(1000));
        // On timeout the winner is the plain delay Task, which fails the pattern. A faulted
        // capture or a false result also leaves the old picture in place.
        if (done is not Task<bool> captured || !captured.IsCompletedSuccessfully || !captured.Result)
        {
            return;
        }

        try
        {
            // The uid and scale are written only after the move succeeds. Any failure is
            // swallowed, so quitting carries on.
            File.Move(tmp, SnapshotFile, true);
            Defaults.Set("snapshotUid", _model.CurrentUid);
            Defaults.Set("snapshotScale", Scale);
        }
        catch { }
    }

    private void Refresh()
    {
        // Once closing starts, the window is no longer updated.
        if (_closing)
        {
            return;
        }
        var m = _model;

        // The theme goes first because it may clear the footer, page and sidebar keys, and the
        // refreshes below must then rebuild with the new brushes.
        ApplyTheme();

        // The picture has done its job once the editor is showing.
        if (_snapshot != null && m.EditorShown)
        {
            // The picture is dropped only when the editor is shown, so no blank paper appears
            // between the two.
            PaperHost.Children.Remove(_snapshot);
            _snapshot = null;
        }

        // The sidebar column is 260 wide only when the sidebar is open outside focus mode.
        // Otherwise it is 0, and the body takes the full width.
        SideCol.Width = new GridLength(m.SidebarOpen && !m.InFocus ? 260 : 0);
        Side.Visibility = m.SidebarOpen && !m.InFocus ? Visibility.Visible : Visibility.Collapsed;

        // In focus the paper starts at the very top
        Grid.SetRow(Body, m.InFocus ? 0 : 1);
        // Spanning two rows lets the body cover the bar's row as well.
        Grid.SetRowSpan(Body, m.InFocus ? 2 : 1);

        // In focus the bar goes unless its chrome is asked for.
        Bar.Visibility = m.InFocus && !m.FocusChrome ? Visibility.Collapsed : Visibility.Visible;

        var inDoc = m.Route == Route.Doc;
        // The back button appears only in Settings. The title button and the plain page title
        // below are shown one at a time, split by the document route.
        _backButton.Visibility = m.Route == Route.Settings ? Visibility.Visible : Visibility.Collapsed;
        _titleButton.Visibility = inDoc ? Visibility.Visible : Visibility.Collapsed;
        _pageTitle.Visibility = inDoc ? Visibility.Collapsed : Visibility.Visible;
        // On Drafts the title joins the library name and its count of listed documents with a
        // middle dot. The document route gets an empty string, since the title is hidden there.
        _pageTitle.Text = m.Route switch
        {
            Route.Drafts => L10n.T("library.title") + "  ·  " + L10n.T("library.count", null, m.ListedDocs.Count),
            Route.Templates => L10n.T("app.nav.templates"),
            Route.Settings => L10n.T("app.account.settings"),
            _ => "",
        };

        _title.Text = m.TitleText;
        _subtitle.Text = m.Subtitle;

        BarTools.Visibility = inDoc ? Visibility.Visible : Visibility.Collapsed;

        // Typing is free flow, so the controls give way to it instead of
        // sitting there as a shelf of things you mis-click.
        BarTools.Opacity = m.Typing ? 0 : 1;
        // Both fade rather than collapse, so the layout does not jump. At opacity 0, BarTools is
        // also skipped by UpdateRegions, so that strip drags the window while typing.
        BarLeft.Opacity = m.Typing ? 0.4 : 1;

        // Offline, the pencil is dimmed and its tooltip switches from the shortcut hint to the
        // offline message.
        _pencilButton.Opacity = m.Online ? 1 : 0.45;
        ToolTipService.SetToolTip(_pencilButton, m.Online ? L10n.T("pencil.entry_hint") + " (Ctrl+I)" : L10n.T("sync.pencil_offline"));

        // The paper and the page host are exclusive: the paper only for documents, the page host
        // for every other route.
        PaperHost.Visibility = inDoc ? Visibility.Visible : Visibility.Collapsed;
        PageHost.Visibility = inDoc ? Visibility.Collapsed : Visibility.Visible;

        RefreshSidebar();
        RefreshFooter();
        RefreshPage();
        RefreshOverlay();

        // A null notice hides the box. An empty string would still show it.
        NoticeBox.Visibility = m.Notice == null ? Visibility.Collapsed : Visibility.Visible;
        // The old text is compared before it is overwritten, so the notice is announced only when
        // its text changes.
        var freshNotice = NoticeText.Text != (m.Notice ?? "");
        NoticeText.Text = m.Notice ?? "";
        NoticeUndo.Visibility = m.NoticeUndo == null ? Visibility.Collapsed : Visibility.Visible;

        // The archived bar needs all three: the document route, a current document marked
        // archived, and no focus mode.
        _archivedBar.Visibility =
            inDoc && m.Current is { Archived: true } && !m.InFocus
                ? Visibility.Visible
                : Visibility.Collapsed;

        // Announce the notice instead of leaving the user to find it: once per new notice, from
        // its text, since the box itself has no automation peer.
        NoticeBox.Background = Ui.Theme("AcrylicInAppFillColorDefaultBrush");
        NoticeBox.BorderBrush = Ui.Theme("SurfaceStrokeColorFlyoutBrush");
        if (m.Notice != null)
        {
            // The live setting is applied whenever a notice is shown, while the event is raised
            // only for new text. Repeated refreshes therefore do not re-announce the same notice.
            AutomationProperties.SetLiveSetting(NoticeText, AutomationLiveSetting.Polite);
            if (freshNotice) FrameworkElementAutomationPeer.CreatePeerForElement(NoticeText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    // ------------------------------------------------------------------
    // Theme and the paper
    // ------------------------------------------------------------------

    private void ApplyTheme()
    {
        // "ink" maps to Dark and "system" to Default, which follows the OS; any other value,
        // including null, gives Light.
        var theme = _model.Prefs.Theme switch
        {
            "ink" => ElementTheme.Dark,
            "system" => ElementTheme.Default,
            _ => ElementTheme.Light
        };
        // RequestedTheme is written only when it differs, so routine refreshes do not re-trigger
        // theme changes.
        if (Root.RequestedTheme != theme)
        {
            Root.RequestedTheme = theme;
        }

        // ActualTheme resolves Default to Light or Dark, so a "system" preference still yields a
        // definite value.
        var dark = Root.ActualTheme == ElementTheme.Dark;
        // The key joins the preference with the resolved flag, such as "systemTrue". An OS switch
        // under "system" changes the key and forces a rebuild.
        var key = _model.Prefs.Theme + dark;
        if (key == _themeKey)
        {
            return;
        }

        _themeKey = key;
        Ui.Dark = dark;
        // The chrome is rebuilt after Ui.Dark is set, so it picks up the current mode.
        BuildChrome();

        // Ui.Paper returns the paper and ink colours for this preference and mode; the third value
        // is unused here.
        var (paper, ink, _) = Ui.Paper(_model.Prefs.Theme, dark);
        Main.Background = Ui.Brush(paper);

        // Under mica the sidebar keeps the backdrop; otherwise it gets a
        // solid fill.
        if (!_mica)
        {
            Side.Background = Ui.Brush(dark ? 0x202020u : 0xF3F3F3u);
        }

        // The editor view's own default background is set to the paper colour, so it blends with
        // Main behind it.
        _model.Editor.View.DefaultBackgroundColor = Ui.Hex(paper);

        // The native buttons at the right of the window take the paper too,
        // so the window is one surface rather than a coloured page under a
        // bar of the old grey.
        var titleBar = AppWindow.TitleBar;
        // With transparent button backgrounds, the paper shows through the caption buttons.
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = Ui.Hex(ink);
        // The same ink colour is passed with different second arguments for the inactive, hover
        // and pressed states.
        titleBar.ButtonInactiveForegroundColor = Ui.Hex(ink, 110);
        titleBar.ButtonHoverForegroundColor = Ui.Hex(ink);
        titleBar.ButtonHoverBackgroundColor = Ui.Hex(ink, 16);
        titleBar.ButtonPressedForegroundColor = Ui.Hex(ink);
        titleBar.ButtonPressedBackgroundColor = Ui.Hex(ink, 28);

        // The rows are cached from the old theme's brushes, so make them
        // rebuild against the new ones.
        _pageKey = _footerKey = _sideKey = "";
    }

    // ------------------------------------------------------------------
    // Sidebar footer
    // ------------------------------------------------------------------

    private void RefreshFooter()
    {
        var m = _model;
        var quota = m.Quota;
        // Without a quota, both limit and used are 0.
        var limit = quota.HasValue ? Json.Int(quota.Value, "limit") : 0;
        var used = quota.HasValue ? Json.Int(quota.Value, "used") : 0;
        // The meter needs a quota that is not unlimited and has a positive limit, which also keeps
        // the progress bar from having a maximum of 0.
        var show = quota.HasValue && !Json.Flag(quota.Value, "unlimited") && limit > 0;

        // The key holds the values the footer depends on. When they match the last build, the
        // existing controls are kept.
        var key = $"{m.Account?.Email}|{m.PendingDrafts}|{show}|{limit - used}|{m.SigningIn}";
        if (key == _footerKey)
        {
            return;
        }

        _footerKey = key;
        // The footer is rebuilt from scratch, so no control from the previous build survives.
        SideFooter.Children.Clear();

        // The pending-drafts line appears only when signed in and the count is positive.
        if (m.PendingDrafts > 0 && m.Account != null)
        {
            var pending = Ui.Text(L10n.T("mac.sync.pending", null, m.PendingDrafts), 12, true, false);
            pending.Margin = new Thickness(10, 0, 0, 2);
            SideFooter.Children.Add(pending);
        }

        if (show)
        {
            // There are three columns: the label, the pencil mark beside it, and the remaining
            // count pushed to the right by the star column.
            var quotaRow = new Grid();
            quotaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            quotaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            quotaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            quotaRow.Children.Add(Ui.Text(L10n.T("app.quota.label"), 12, true, false));
            var pencilMark = Ui.PencilMark(11);
            pencilMark.Margin = new Thickness(3, 0, 0, 0);
            Grid.SetColumn(pencilMark, 1);
            quotaRow.Children.Add(pencilMark);
            // The remaining count is clamped at 0. With limit 100 and used 120, it shows 0 rather
            // than -20.
            var left = Ui.Text(L10n.T("app.quota.left", "count", L10n.Num(Math.Max(0, limit - used))), 12, true, false);
            left.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(left, 2);
            quotaRow.Children.Add(left);

            var quotaStack = new StackPanel { Spacing = 5, Margin = new Thickness(10, 4, 10, 4) };
            quotaStack.Children.Add(quotaRow);
            // The bar shows what is left, not what is used. With limit 100 and used 30, it sits at
            // 70 of 100.
            quotaStack.Children.Add(new ProgressBar
            {
                Maximum = limit,
                Value = Math.Max(0, limit - used),
                Foreground = Ui.Brush(0x3DA9E8u)
            });

            // The whole quota block is one button that opens the plan.
            var plan = Ui.Subtle(quotaStack, L10n.T("mac.account.plan"), () => _model.OpenPlan());
            // A NaN height lets the button size to the stacked content.
            plan.Height = double.NaN;
            plan.Padding = new Thickness(0);
            plan.HorizontalAlignment = HorizontalAlignment.Stretch;
            plan.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            SideFooter.Children.Add(plan);
        }

        // The account row has an avatar, a stretching name-and-email label, and a chevron.
        var account = new Grid { Margin = new Thickness(10, 0, 8, 0) };
        account.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        account.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        account.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement dot;
        string name, email;
        // Signed in, the avatar is a filled circle with the first letter of the name, or a middle
        // dot when the name is empty.
        if (m.Account is AccountInfo info)
        {
            var circle = new Grid { Width = 26, Height = 26 };
            circle.Children.Add(new Ellipse { Fill = Ui.Theme("TextFillColorPrimaryBrush") });
            circle.Children.Add(new TextBlock
            {
                Text = info.Name.Length > 0 ? info.Name[..1].ToUpperInvariant() : "·",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.Theme("TextOnAccentFillColorPrimaryBrush")
            });
            dot = circle;
            name = info.Name;
            email = info.Email;
        }
        else
        {
            // Signed out, a dimmed icon is used. Its width of 26 matches the circle, so the label
            // lines up either way.
            dot = Ui.Icon("\uE77B", 22);
            dot.Opacity = 0.62;
            dot.Width = 26;
            name = L10n.T("mac.account.none");
            // The second line shows a waiting message while sign-in is in progress, and the
            // sign-in prompt otherwise.
            email = L10n.T(m.SigningIn ? "win.signin.waiting" : "mac.signin");
        }

        var label = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(Ui.Text(name, 13, false, false));
        label.Children.Add(Ui.Text(email, 11.5, true, false));
        Grid.SetColumn(label, 1);

        var chevron = Ui.Icon("\uE70E", 9);
        chevron.Opacity = 0.5;
        Grid.SetColumn(chevron, 2);

        account.Children.Add(dot);
        account.Children.Add(label);
        account.Children.Add(chevron);

        // The button is stored in a field because the click handler uses it as the flyout anchor.
        // Each rebuild creates a new button with its own handler.
        _accountButton = Ui.Subtle(account, null, null);
        _accountButton.Height = 46;
        _accountButton.Padding = new Thickness(0);
        _accountButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _accountButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // AccountMenu is called on each click, so the menu is built fresh every time it opens.
        _accountButton.Click += (_, _) =>
            AccountMenu().ShowAt(_accountButton!, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft });
        // The accessible name adds the account name only when someone is signed in.
        AutomationProperties.SetName(_accountButton, L10n.T("mac.account.menu") + (m.Account is { } a ? ", " + a.Name : ""));

        // The feedback button sits beside the account row.
        var footer = new Grid { ColumnSpacing = 2 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var feedback = FeedbackButton();
        Grid.SetColumn(feedback, 1);
        footer.Children.Add(_accountButton);
        footer.Children.Add(feedback);
        SideFooter.Children.Add(footer);
    }

    // ------------------------------------------------------------------
    // Controls in the title bar take clicks instead of dragging
    // ------------------------------------------------------------------

    private void UpdateRegions()
    {
        // Nothing can be measured before the XamlRoot exists, and nothing is pushed while closing.
        if (Root.XamlRoot == null || _closing)
        {
            return;
        }

        // Bounds are in DIPs, but the region rects are in physical pixels, so every rect is
        // multiplied by the window scale.
        var scale = Scale;
        var rects = new List<RectInt32>();

        // Cut adds one element's window bounds as a click-through rect.
        void Cut(FrameworkElement f)
        {
            // Hidden, zero-width and near-transparent elements are skipped, so BarTools faded to 0
            // while typing leaves its strip draggable.
            if (f.Visibility != Visibility.Visible || f.ActualWidth < 1 || f.Opacity < 0.05)
            {
                return;
            }

            try
            {
                // Transforming to null gives bounds relative to the window content.
                var bounds = f.TransformToVisual(null)
                    .TransformBounds(new Rect(0, 0, f.ActualWidth, f.ActualHeight));
                // Anything starting more than 48 DIPs down lies outside the title-bar strip.
                if (bounds.Top > 48)
                {
                    return;
                }

                // The origin is truncated and the size rounded up, so the rect covers the control.
                // For X 10.4 and width 30.2 at scale 1.5, this gives 15 and 46.
                rects.Add(new RectInt32(
                    (int)(bounds.X * scale),
                    (int)(bounds.Y * scale),
                    (int)Math.Ceiling(bounds.Width * scale),
                    (int)Math.Ceiling(bounds.Height * scale)));
            }
            catch { }
        }

        if (Side.Visibility == Visibility.Visible)
        {
            Cut(SideTopLeft);
        }

        if (Bar.Visibility == Visibility.Visible)
        {
            // Only buttons in BarLeft take clicks; the text around them still drags the window.
            foreach (var f in BarLeft.Children.OfType<FrameworkElement>())
            {
                if (f is Button)
                {
                    Cut(f);
                }
            }

            if (BarTools.Visibility == Visibility.Visible)
            {
                Cut(BarTools);
            }
        }

        // Only push when it changed
        var key = string.Join(";", rects.Select(r => $"{r.X},{r.Y},{r.Width},{r.Height}"));
        // An identical set of rects is not pushed again.
        if (key == _regionKey)
        {
            return;
        }

        _regionKey = key;
        try
        {
            // Passthrough rects pass clicks to the controls, while the rest of the title bar keeps
            // dragging. Each call sets the full list.
            InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
                .SetRegionRects(NonClientRegionKind.Passthrough, [.. rects]);
        }
        catch (Exception err)
        {
            Timing.Log("title bar regions: " + err.Message);
        }
    }

    // ------------------------------------------------------------------
    // Shortcuts. One place, so the menu, the shortcut sheet and
    // Ctrl+/ never disagree about what a key does.
    // ------------------------------------------------------------------

    private void AddAccelerators()
    {
        foreach (var cmd in CommandTable.Commands)
        {
            // Only commands that are not hints and that have a key string get an accelerator.
            if (!cmd.Hint && !String.IsNullOrEmpty(cmd.Keys))
            {
                AddAccel(cmd.Keys, cmd.Id);
            }
        }

        // A second key for focus mode
        AddAccel("ctrl+.", "view.focus");

        // Hidden placement stops accelerator keys from appearing in tooltips.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Esc closes the top layer, not the window
        var esc = new KeyboardAccelerator { Key = VirtualKey.Escape };
        // Esc closes layers in a fixed order: the palette first, then the shortcut sheet, then
        // Settings via Back. Otherwise it stays unhandled.
        esc.Invoked += (_, e) =>
        {
            if (_model.ShowPalette)
            {
                _model.ClosePalette();
                e.Handled = true;
            }
            else if (_model.ShowShortcuts)
            {
                _model.CloseShortcuts();
                e.Handled = true;
            }
            else if (_model.Route == Route.Settings)
            {
                _model.Back();
                e.Handled = true;
            }
        };
        Root.KeyboardAccelerators.Add(esc);
    }

    // ------------------------------------------------------------------
    // Dialogs
    // ------------------------------------------------------------------

    private async Task<bool> Confirm(string title, string body, string action)
    {
        // Close is the default button, so Enter cancels. The result is true only when the primary
        // action was pressed.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action,
            CloseButtonText = L10n.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // The save picker needs the window handle before it can be shown.
    private async Task SaveFile(string name, byte[] data)
    {
        // GetExtension keeps the dot: "notes.md" offers "MD" with ".md". A name without an
        // extension offers "File" with ".txt".
        var ext = System.IO.Path.GetExtension(name);
        var picker = new FileSavePicker
        {
            SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(name),
        };
        picker.FileTypeChoices.Add(
            ext.Length > 1 ? ext[1..].ToUpperInvariant() : "File",
            new List<string> { ext.Length > 1 ? ext : ".txt" });
        // Without this, the picker has no owner window to show from.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));

        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null, and nothing is written.
        if (file == null)
        {
            return;
        }

        await Windows.Storage.FileIO.WriteBytesAsync(file, data);
    }

    private void SetFullScreen(bool on)
    {
        // The flag is stored before the presenter switches between full screen and the default
        // presenter.
        _fullScreen = on;
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
    }
}
