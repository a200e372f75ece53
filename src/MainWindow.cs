/*
 * Builds the window's flyouts: the feedback form, the app menu, the account menu and the share
 * menu, plus the route to the system share sheet. Each menu is rebuilt from the model on every
 * call, so checked radio items and the sync status line show the model as it is when the menu is
 * built. Menu actions hand off to AppModel methods such as Run, SetPrefs, SendFeedback and
 * SyncSoon. The feedback text lives in a field so it outlives the flyout. System sharing reaches
 * the native share UI through a COM interop interface keyed to the window handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using WinRT;

namespace AIWritingPal;

/// <summary>The app's main window, painted from one model.</summary>
public sealed partial class MainWindow : Window
{
    string? _overlayKey;
    TextBox? _paletteBox;
    StackPanel? _paletteList;
    int _paletteIndex;
    List<Action>? _paletteRuns;
    string? _draftsQuery;
    List<JsonElement>? _devices;
    bool _devicesAsked;
    StackPanel? _draftsList;
    Button? _emptyTrash;
    const string DraftFormat = "AIWritingPal.Draft";
    const string FolderFormat = "AIWritingPal.Folder";
    Border? _pinDrop;

    readonly AppModel _model;

    // The frosted native window.
    readonly bool _mica;

    Button? _titleButton, _backButton, _pencilButton, _displayButton,
        _shareButton, _moreButton, _accountButton;

    TextBlock? _title, _subtitle, _pageTitle;
    string? _sideKey, _footerKey, _pageKey, _pageFolders, _regionKey, _themeKey;              // signatures — paint only on a change

    (TextBlock Title, Button Row)? _liveRow;
    bool _closing;    // a deliberate close (Close, Ctrl+W at a page): actually close
    bool _fullScreen;
    Border? _archivedBar;

    // The tray.
    readonly Tray _tray;
    bool _startedHidden;

    Button? _appMenuButton;
    FontIcon? _titleChevron;
    Image? _snapshot;
    bool _quit;

    // ——— account & feedback ———

    Button FeedbackButton()
    {
        // A square 34 by 34 icon button with zero padding, so the glyph sits centred; clicking it
        // calls _model.Feedback rather than ShowFeedback directly.
        var b = Ui.Subtle(Ui.Icon("\uE8BD", 15), L10n.T("app.feedback.button"), () => _model.Feedback());
        b.Width = 34;
        b.Height = 34;
        b.Padding = new Thickness(0);
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>
    /// Holds the feedback text between openings: it is set on every keystroke and cleared only
    /// after a successful send, so dismissing the flyout or a failed send keeps it.
    /// </summary>
    string? _feedbackDraft;

    void ShowFeedback()
    {
        // Signed out, the email falls back to an empty string, so the lead text still formats.
        var email = _model.Account?.Email ?? "";
        var panel = new StackPanel() { Width = 320, Spacing = 10 };

        var lead = Ui.Text(L10n.T("app.feedback.lead", "email", email), 13, true);
        lead.TextWrapping = TextWrapping.Wrap;
        // The box starts from _feedbackDraft, so text typed before the flyout closed comes back.
        // The button starts enabled only when that draft has text.
        var box = new TextBox()
        {
            Text = _feedbackDraft,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120,
            MaxLength = 5000,
            PlaceholderText = L10n.T("app.feedback.placeholder"),
        };
        AutomationProperties.SetName(box, L10n.T("app.feedback.title"));
        // Starts empty and collapsed; it is filled only with the exception message of a failed
        // send.
        var error = Ui.Text("", 12);
        error.Foreground = Ui.Brush(0xC42B1C);
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        var note = Ui.Text(L10n.T("app.feedback.note"), 11.5, true);
        note.TextWrapping = TextWrapping.Wrap;
        note.VerticalAlignment = VerticalAlignment.Center;

        var send = new Button
        {
            Content = L10n.T("app.feedback.send"),
            IsEnabled = !string.IsNullOrWhiteSpace(_feedbackDraft),
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        Grid.SetColumn(send, 1);
        // The note takes the star column so it wraps, and the send button keeps its natural width
        // at the right.
        var foot = new Grid() { ColumnSpacing = 12 };
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foot.Children.Add(note);
        foot.Children.Add(send);
        panel.Children.Add(Ui.Text(L10n.T("app.feedback.title"), 15, strong: true));
        panel.Children.Add(lead);
        panel.Children.Add(box);
        panel.Children.Add(error);
        panel.Children.Add(foot);

        // The typed draft survives closing the flyout.
        var sending = false;
        // While a send is in flight, typing must not re-enable the button, so the check looks at
        // sending as well as at the text.
        box.TextChanged += (_, _) =>
        {
            _feedbackDraft = box.Text;
            send.IsEnabled = !sending && !string.IsNullOrWhiteSpace(box.Text);
        };
        // The button is disabled and sending is set before the await, so a second click or
        // Ctrl+Enter cannot start a parallel send. The text is trimmed before sending. If
        // SendFeedback throws, for example on a network error, its message shows under the box,
        // the button is enabled again and the draft stays.
        send.Click += async (_, _) =>
        {
            error.Visibility = Visibility.Collapsed;
            send.IsEnabled = false;
            sending = true;
            var (sentOK, message) = (true, "");
            try { await _model.SendFeedback(box.Text.Trim()); }
            catch (Exception err) { (sentOK, message) = (false, err.Message); }
            sending = false;
            if (sentOK)
            {
                // Only a success clears the draft, so the next opening starts empty; the flyout
                // itself is left open.
                _feedbackDraft = null;
                _model.Say(L10n.T("app.feedback.sent"));
            }
            else
            {
                error.Text = message;
                error.Visibility = Visibility.Visible;
                send.IsEnabled = true;
            }
        };
        // Ctrl+Enter sends.
        var ctrlEnter = new KeyboardAccelerator
            { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control };
        // Invoking through the automation peer runs the same Click handler as a mouse click. The
        // accelerator is marked handled even when sending is disabled, so the key press goes no
        // further.
        ctrlEnter.Invoked += (_, e) => { if (send.IsEnabled) { new ButtonAutomationPeer(send).Invoke(); } e.Handled = true; };
        box.KeyboardAccelerators.Add(ctrlEnter);

        var flyout = new Flyout { Content = panel };
        // Focus moves into the box once the flyout is open, so typing can start at once.
        flyout.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        var anchor = _accountButton;
        // The sidebar's button is only in the visual tree while the sidebar shows and Focus is not up.
        if (anchor != null && anchor.XamlRoot != null && _model.SidebarOpen && !_model.InFocus)
            flyout.ShowAt(anchor, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft });
        else
            flyout.ShowAt(Root, new FlyoutShowOptions { Placement = FlyoutPlacementMode.Bottom, Position = new Point(Root.ActualWidth / 2, Root.ActualHeight * 0.15) });
    }

    public MenuFlyout AppMenu()
    {
        var menu = new MenuFlyout();
        // One submenu per command surface, in the order File, Format, Pencil, Write, View, Help,
        // each filled by ByCategory.
        foreach (var (key, surface) in new[] { ("win.menu.file", CommandTable.Surfaces.File), ("mac.menu.format", CommandTable.Surfaces.Format), ("pencil.name", CommandTable.Surfaces.Pencil), ("mac.write.menu", CommandTable.Surfaces.Write), ("win.menu.view", CommandTable.Surfaces.View), ("win.menu.help", CommandTable.Surfaces.Help) })
            menu.Items.Add(ByCategory(L10n.T(key), surface));
        menu.Items.Add(new MenuFlyoutSeparator());
        var settings = Ui.Item(L10n.T("app.account.settings"), () => _model.Run("go.settings"), "\uE713", true);
        // The override only displays the shortcut text beside the item; it does not bind the key.
        settings.KeyboardAcceleratorTextOverride = "Ctrl+,";
        menu.Items.Add(settings);
        // The update check is offered only when Updater.Available; its task is discarded, so it
        // runs without the menu waiting.
        if (Updater.Available)
            menu.Items.Add(Ui.Item(L10n.T("mac.menu.check_updates"), () => _ = CheckForUpdatesNow(), "\uE895", true));
        var quit = Ui.Item(L10n.T("win.menu.exit"), Quit);
        quit.KeyboardAcceleratorTextOverride = "Alt+F4";
        menu.Items.Add(quit);
        return menu;
    }

    // ——— account menu ———

    MenuFlyout AccountMenu()
    {
        var m = _model;
        var menu = new MenuFlyout();
        if (m.Account != null)
        {
            // Status, not a button.
            menu.Items.Add(Ui.Item(m.Account.Email, () => { }, null, false));
        }
        else
            menu.Items.Add(Ui.Item(L10n.T("mac.account.signin"), () => { m.SignIn(); }, "\uE77B", !m.SigningIn));

        menu.Items.Add(new MenuFlyoutSeparator());
        var settings = Ui.Item(L10n.T("mac.account.settings"), () => m.Run("go.settings"), "\uE713", true);
        settings.KeyboardAcceleratorTextOverride = "Ctrl+,";
        menu.Items.Add(settings);

        if (m.Account != null)
            menu.Items.Add(Ui.Item(L10n.T("mac.account.plan") + " ↗" + (m.PlanName != null ? "   " + m.PlanName : ""), m.OpenPlan, "\uE8C7", true));

        menu.Items.Add(Ui.Sub(L10n.T("app.account.theme"), "\uE790",
            new[] { "white", "warm", "ink", "system" }.Select(theme =>
            {
                // The radio items share the group "theme" and the one matching Prefs.Theme is
                // checked; a click stores a copy of Prefs that differs only in Theme.
                var item = new RadioMenuFlyoutItem { Text = L10n.T("app.theme." + theme), IsChecked = m.Prefs.Theme == theme, GroupName = "theme" };
                item.Click += (_, _) => m.SetPrefs(m.Prefs with { Theme = theme });
                return item;
            })));

        var lang = new List<MenuFlyoutItemBase>();
        // The system entry is checked when no language has been chosen (Choice is null), and
        // picking it passes an empty code to ChangeLanguage.
        var system = new RadioMenuFlyoutItem { Text = L10n.T("mac.lang.system", "language", L10n.Name(L10n.System)), IsChecked = L10n.Choice == null, GroupName = "lang" };
        system.Click += (_, _) => ChangeLanguage("");
        lang.Add(system);
        lang.Add(new MenuFlyoutSeparator());
        foreach (var (code, name) in L10n.All)
        {
            var item = new RadioMenuFlyoutItem { Text = name, IsChecked = L10n.Choice == code, GroupName = "lang" };
            item.Click += (_, _) => ChangeLanguage(code);
            lang.Add(item);
        }
        menu.Items.Add(Ui.Sub(L10n.T("app.account.language"), "\uE774", lang));

        if (m.Account != null)
        {
            // A dim status line, "Sync now", then Sign out.
            menu.Items.Add(new MenuFlyoutSeparator());
            string syncLine;
            // Precedence: syncing, then signed out, then pending drafts, then last sync time, then
            // never. With 3 pending drafts, the pending line shows even if a LastSync exists.
            if (m.SyncingNow) syncLine = L10n.T("mac.sync.syncing");
            else if (m.SyncStatus == SyncStatus.SignedOut) syncLine = L10n.T("mac.status.signin_again");
            else if (m.PendingDrafts > 0) syncLine = L10n.T("mac.sync.pending", null, m.PendingDrafts);
            else if (m.LastSync is { } last) syncLine = L10n.T("mac.sync.last", "when", L10n.When(new DateTimeOffset(last).ToUnixTimeSeconds()));
            else syncLine = L10n.T("mac.sync.never");
            menu.Items.Add(Ui.Item(syncLine, () => { }, null, false));
            menu.Items.Add(Ui.Item(L10n.T("mac.sync.now"), m.SyncSoon, "\uE895", true));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.Item(L10n.T("mac.account.signout_ask"), () => m.ConfirmSignOut(), "\uF3B1", true));
        }
        return menu;
    }

    // ——— share ———

    MenuFlyout ShareMenu()
    {
        // System share comes first, then a separator, then whatever the Share surface adds through
        // Ui.Fill.
        var menu = new MenuFlyout
        {
            Items =
            {
                Ui.Item(L10n.T("win.share.system"), () => _ = SystemShare(), "\uE72D", true),
                new MenuFlyoutSeparator(),
            }
        };
        Ui.Fill(menu.Items, CommandTable.Surfaces.Share, _model);
        return menu;
    }

    async Task SystemShare()
    {
        // Sharing works only on a document, and it stops quietly if the export returns nothing.
        if (_model.Route != Route.Doc
            || await _model.Editor.ExportAs("rich") is not { } exported)
            return;
        var text = Json.Str(exported, "text") ?? "";
        // Blank text also stops quietly, with no share sheet and no message.
        if (string.IsNullOrWhiteSpace(text)) return;
        var html = Json.Str(exported, "html");
        try
        {
            // A desktop WinUI window has no CoreWindow, so the share manager is obtained for the
            // window handle through the interop interface.
            var interop = DataTransferManager.As<IDataTransferManagerInterop>();
            var manager = MarshalInterface<DataTransferManager>.FromAbi(
                interop.GetForWindow(Hwnd, ref _dataTransferManagerIid));
            TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
            handler = (sender, e) =>
            {
                sender.DataRequested -= handler;   // once per open, or stale text reappears later
                e.Request.Data.Properties.Title = _model.TitleText;
                e.Request.Data.SetText(text);
                // Carry the styling too.
                if (html != null)
                    e.Request.Data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(html));
            };
            manager.DataRequested += handler;
            // The handler is attached before the UI is shown, so it is in place when DataRequested
            // fires.
            interop.ShowShareUIForWindow(Hwnd);
        }
        catch (Exception e)
        {
            // Failures are logged and announced through Say rather than thrown, since callers
            // discard this task.
            Timing.Log("share: " + e.Message);
            _model.Say(L10n.T("win.share.unavailable"));
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hWnd);
    /// <summary>
    /// The methods must stay in this order after IUnknown, because COM calls them by their vtable
    /// position under this fixed IID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
     System.Runtime.InteropServices.Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"),
     System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    interface IDataTransferManagerInterop
    {
        nint GetForWindow(nint hwnd, ref Guid riid);
        void ShowShareUIForWindow(nint hwnd);
    }
}
