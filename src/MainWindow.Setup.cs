/*
 * Builds and wires up the main application window. The constructor hands the shared model a set of
 * window callbacks: confirmation, file saving, full screen, screen width, restart, the folder menu
 * and editor context-menu extension. It puts the editor view and a hidden archived banner into the
 * paper host, subscribes to model, theme, layout, activation, closing and presenter events,
 * refreshes, then creates the tray, starts the editor and schedules an update check. Start then
 * either shows the window or keeps it hidden behind the tray icon. BuildChrome rebuilds the
 * title-bar and toolbar controls and stores the buttons in fields that other parts of the window
 * read later.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Web.WebView2.Core;

namespace AIWritingPal;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Chooses between two menus by DeletedAt: a live document gets open, pin, move, archive and
    /// trash actions, while a trashed one gets only restore and permanent delete. The group
    /// argument only decides whether reorder items appear.
    /// </summary>
    MenuFlyout DocMenu(DocRow d, SideGroup? group = null)
    {
        var menu = new MenuFlyout();
        if (d.DeletedAt == null)
        {
            menu.Items.Add(Ui.Item(L10n.T("win.open"), () => _model.Open(d.Uid), glyph: "\uE8E5"));
            menu.Items.Add(Ui.Item(L10n.T(d.Pinned ? "mac.menu.unpin" : "mac.menu.pin"), () => _model.TogglePin(d.Uid),
                glyph: d.Pinned ? "\uE77A" : "\uE718"));
            // Reordering is offered only when the menu comes from the Pinned group and there are
            // at least two pins. idx is computed once, when the menu is built. With three pins and
            // idx 1, move up passes 0 and move down passes 3; the last argument is false for the
            // first row (up) and the last row (down).
            if (group is SideGroup.Pinned && _model.Pinned.Count > 1)
            {
                var idx = _model.Pinned.FindIndex(x => x.Uid == d.Uid);
                menu.Items.Add(Ui.Item(L10n.T("mac.menu.move_up"), () => _model.PlacePinned(d.Uid, idx - 1), "\uE74A",
                    idx > 0));
                menu.Items.Add(Ui.Item(L10n.T("mac.menu.move_down"), () => _model.PlacePinned(d.Uid, idx + 2), "\uE74B",
                    idx < _model.Pinned.Count - 1));
            }
            // The folder submenu is built from the same FolderItems list that the model's
            // ShowFolderMenu callback uses.
            menu.Items.Add(Ui.Sub(L10n.T("app.folder.move_to"), "\uE8B7", FolderItems(d.Uid)));
            menu.Items.Add(Ui.Item(L10n.T(d.Archived ? "library.action.unarchive" : "library.action.archive"),
                () => _model.ToggleArchive(d.Uid), glyph: "\uE7B8"));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.Item(L10n.T("mac.menu.trash"), () => _model.Trash(d.Uid), glyph: "\uE74D"));
        }
        else
        {
            menu.Items.Add(Ui.Item(L10n.T("library.action.restore"), () => _model.Restore(d.Uid), glyph: "\uE7A7"));
            menu.Items.Add(Ui.Item(L10n.T("library.action.delete_forever"), () => _model.DeleteForever(d.Uid),
                glyph: "\uE74D"));
        }
        return menu;
    }

    /// <summary>
    /// The banner starts Collapsed, so it stays invisible until other code changes its Visibility.
    /// </summary>
    Border ArchivedBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = Ui.Icon("\uE7B8", 14);
        icon.Opacity = 0.62; icon.VerticalAlignment = VerticalAlignment.Center;
        var text = Ui.Text(L10n.T("editor.archived.bar"), 13, true);
        text.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button { Content = L10n.T("library.action.unarchive") };
        // Reads CurrentUid when the button is clicked, not when the bar is built, so it always
        // unarchives whichever document is open at that moment.
        button.Click += (_, _) => _model.SetArchived(_model.CurrentUid, false);
        row.Children.Add(icon); row.Children.Add(text); row.Children.Add(button);
        return new Border
        {
            Child = row, Padding = new Thickness(14, 6, 8, 6),
            Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Background = Ui.Theme("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = Ui.Theme("SurfaceStrokeColorFlyoutBrush"), BorderThickness = new Thickness(1)
        };
    }

    public MainWindow()
    {
        _model = AppModel.Shared;
        // Mica support is checked before InitializeComponent; the backdrop is applied only after
        // the saved placement is restored.
        _mica = Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported();
        InitializeComponent();
        Title = L10n.T("brand.name");
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
        // A missing or unreadable icon file is ignored, so it cannot stop the window from opening.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico")); } catch { }
        RestorePlacement();
        if (_mica) SystemBackdrop = new MicaBackdrop();
        Timing.Log($"os {Environment.OSVersion.Version} mica={_mica} locale={L10n.Locale}");

        // These assignments let the model trigger dialogs, saving, full screen, restart and
        // context-menu additions without holding any reference to XAML controls.
        _model.Confirm = Confirm;
        _model.SaveFile = SaveFileAsync;
        _model.SetFullScreen = SetFullScreen;
        // Divides the display's outer width in physical pixels by the rasterization scale to get
        // view units, e.g. 2560 pixels at scale 1.25 gives 2048.
        _model.ScreenWidth = () => Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).OuterBounds.Width / Scale;
        _model.Restart = () => { Timing.Log("restart for language"); AppInstance.Restart(""); };
        _model.Editor.ExtendContextMenu = ExtendContextMenu;

        // A tap dismisses the notice only when it has no undo action; a notice that offers undo
        // stays until it is handled some other way.
        NoticeBox.Tapped += (_, _) => { if (_model.NoticeUndo is null) _model.DismissNotice(); };
        NoticeUndo.Content = L10n.T("app.action.undo");
        NoticeUndo.Click += (_, _) => _model.UndoNotice();
        PaperHost.Children.Add(_model.Editor.View);
        // The banner is added after the editor view, so it comes later in the panel's child order
        // and draws above the editor.
        _archivedBar = ArchivedBar();
        PaperHost.Children.Add(_archivedBar);
        // Anchors at _titleButton, which BuildChrome creates, so that method must have run before
        // the model invokes this callback.
        _model.ShowFolderMenu = uid =>
        {
            var menu = new MenuFlyout();
            foreach (var item in FolderItems(uid)) menu.Items.Add(item);
            menu.ShowAt(_titleButton, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        ShowLaunchSnapshot();

        AddAccelerators();

        _model.Changed += Refresh;
        _model.FeedbackRequested += ShowFeedback;
        Root.ActualThemeChanged += (_, _) => { _themeKey = ""; Refresh(); };
        Root.LayoutUpdated += (_, _) => UpdateRegions();
        // Only activation states other than Deactivated are passed to the model; losing focus is
        // ignored.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                Timing.Mark("window.activated");
                _model.Activated();
            }
        };
        AppWindow.Closing += OnClosing;
        // When the presenter changes away from full screen while _fullScreen is still set, the
        // window left full screen by a route other than SetFullScreen, so the flag and the model's
        // focus mode are brought back in line.
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPresenterChange && _fullScreen && AppWindow.Presenter.Kind != Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
            {
                _fullScreen = false;
                _model.LeaveFocus();
            }
        };
        Refresh();
        Timing.Mark("window.created");
        // The tray receives the window handle plus show and quit callbacks. The update check is
        // started without awaiting it, so the constructor returns immediately.
        _tray = new Tray(Hwnd, BringToFront, Quit);
        _model.StartEditor();
        _ = CheckForUpdatesLater();
    }

    /// <summary>
    /// When hidden, the window is moved far away, activated, hidden, and then moved back to its
    /// earlier position, so a later show uses that position. The tray icon is then shown.
    /// </summary>
    public void Start(bool hidden)
    {
        if (!hidden) { Activate(); return; }
        var at = AppWindow.Position;
        AppWindow.Move(new global::Windows.Graphics.PointInt32(-32000, -32000)); Activate(); AppWindow.Hide(); AppWindow.Move(at);
        _startedHidden = true;
        _tray.Show(L10n.T("brand.name"));
        Timing.Mark("app.hidden");
    }

    async Task CheckForUpdatesLater()
    {
        // Skipped during a debug script or when updates are unavailable or not automatic.
        // Otherwise it waits five seconds and announces only when Check returns a version.
        if (DebugScript.Asked || !Updater.Available || !Updater.Automatic) return;
        await Task.Delay(5000);
        var version = await Updater.Check();
        if (version is not null)
            _model.Say(L10n.T("win.update.ready", "version", version));
    }

    /// <summary>
    /// A manual check reports every outcome: checking, no update (with the current version), or a
    /// restart prompt. The model's PrepareToQuit is awaited before Updater.Restart is called.
    /// </summary>
    async Task CheckForUpdatesNow()
    {
        _model.Say(L10n.T("win.update.checking"));
        var version = await Updater.Check();
        if (version is null)
        {
            _model.Say(L10n.T("win.update.none", "version", Updater.Version));
            return;
        }
        _pageKey = "";
        if (await Confirm(L10n.T("win.update.ready", "version", version),
                L10n.T("win.update.restart_body"), L10n.T("win.update.restart")))
        {
            await _model.PrepareToQuit();
            Updater.Restart();
        }
    }

    /// <summary>
    /// Falls back to 1 while the root has no XamlRoot, for example before the content is loaded.
    /// </summary>
    double Scale => Root.XamlRoot?.RasterizationScale ?? 1;
    IntPtr Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    void BuildChrome()
    {
        // Clearing the four hosts first lets BuildChrome run repeatedly without piling up
        // duplicate controls; each run replaces the button fields with new instances.
        SideTopLeft.Children.Clear(); SearchHost.Children.Clear(); BarLeft.Children.Clear(); BarTools.Children.Clear();
        var menu = Ui.Subtle(Ui.Icon("\uE700", 16), L10n.T("win.menu.app"));
        menu.Click += (_, _) => AppMenu().ShowAt(menu, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        menu.AccessKey = "M";
        _appMenuButton = menu;
        SideTopLeft.Children.Add(menu);
        SideTopLeft.Children.Add(Ui.Subtle(Ui.Icon("\uE8A0", 16), Tip("view.sidebar"), () => _model.Run("view.sidebar")));

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Ui.Icon("\uE721", 13); icon.Opacity = 0.62; icon.Margin = new Thickness(0, 0, 8, 0);
        var placeholder = Ui.Text(L10n.T("app.nav.search"), 13, true);
        Grid.SetColumn(placeholder, 1);
        var hint = Ui.Text("Ctrl+K", 11.5, true);
        Grid.SetColumn(hint, 2);
        content.Children.Add(icon); content.Children.Add(placeholder); content.Children.Add(hint);
        var searchButton = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Height = 32,
            Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(4),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(searchButton, L10n.T("app.nav.search"));
        searchButton.Click += (_, _) => _model.Run("doc.search");
        SearchHost.Children.Add(searchButton);

        _backButton = Ui.Subtle(Ui.Icon("\uE72B", 16), L10n.T("win.back"), () => _model.Back());
        _title = Ui.Text("", 13, false, true); _subtitle = Ui.Text("", 11.5, true);
        var chevron = Ui.Icon("\uE70D", 8); chevron.Opacity = 0.5; chevron.Margin = new Thickness(5, 2, 0, 0);
        _titleChevron = chevron;
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(_title); heading.Children.Add(chevron);
        var titleText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 380,
            Children = { heading, _subtitle }
        };
        _titleButton = Ui.Subtle(titleText);
        _titleButton.Height = 40;
        _titleButton.Click += (_, _) =>
        {
            // The title menu opens only on the document route; on other routes clicking the title
            // does nothing.
            if (_model.Route != Route.Doc) return;
            var titleMenu = new MenuFlyout();
            Ui.Fill(titleMenu.Items, CommandTable.Surfaces.Title, _model);
            titleMenu.ShowAt(_titleButton, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        _pageTitle = Ui.Text("", 14, false, true);
        _pageTitle.VerticalAlignment = VerticalAlignment.Center;
        _pageTitle.Margin = new Thickness(8, 0, 0, 0);
        BarLeft.Children.Add(_backButton); BarLeft.Children.Add(_titleButton); BarLeft.Children.Add(_pageTitle);

        var pencilBody = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        pencilBody.Children.Add(Ui.Text(L10n.T("pencil.name"), 13));
        pencilBody.Children.Add(Ui.PencilMark(15));
        _pencilButton = Ui.Subtle(pencilBody, null, () => _model.Run("pencil.ask"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_pencilButton, L10n.T("pencil.name"));
        _displayButton = Ui.Subtle(Ui.Text("Aa", 14), L10n.T("editor.display.title"));
        _displayButton.Click += (_, _) => DisplayFlyout().ShowAt(_displayButton);
        var focus = Ui.Subtle(Ui.Icon("\uE740", 16), Tip("view.focus"), () => _model.Run("view.focus"));
        _shareButton = Ui.Subtle(Ui.Icon("\uE72D", 16), L10n.T("mac.toolbar.share"));
        _shareButton.Click += (_, _) => ShareMenu().ShowAt(_shareButton);
        _moreButton = Ui.Subtle(Ui.Icon("\uE712", 16), L10n.T("editor.more"));
        _moreButton.Click += (_, _) =>
        {
            var moreMenu = new MenuFlyout();
            Ui.Fill(moreMenu.Items, CommandTable.Surfaces.More, _model);
            moreMenu.ShowAt(_moreButton);
        };
        // Divider() is called twice because a XAML element can have only one parent, so each
        // separator needs its own instance.
        foreach (var item in new UIElement[] { _pencilButton, Divider(), _displayButton, focus, Divider(), _shareButton, _moreButton })
            BarTools.Children.Add(item);
    }

    static Microsoft.UI.Xaml.Shapes.Rectangle Divider() => new()
    {
        Width = 1, Height = 18, Margin = new Thickness(5, 0, 5, 0),
        Fill = Ui.Theme("DividerStrokeColorDefaultBrush")
    };

    /// <summary>
    /// An unknown id is returned unchanged as the tooltip. Otherwise the localized label is
    /// followed by the shortcut in parentheses when there is one, e.g. label "Bold" with
    /// KeysDisplay "Ctrl+B" gives "Bold (Ctrl+B)".
    /// </summary>
    static string Tip(string id)
    {
        var c = CommandTable.Get(id);
        if (c is null) return id;
        return L10n.T(c.Label) + (c.KeysDisplay.Length > 0 ? " (" + c.KeysDisplay + ")" : "");
    }

    /// <summary>
    /// The snapshot image is kept in the app's data directory under a fixed file name.
    /// </summary>
    static string SnapshotFile => Path.Combine(Defaults.DataDir, "launch-snapshot.png");
}
