/*
 * Puts an icon in the notification area for a given window and turns clicks on it into calls to
 * the open and exit actions. The constructor subclasses the window so that the icon's callback
 * messages reach WndProc. Show adds the icon with that callback message, and Hide removes it.
 * Dispose hides the icon, destroys its handle and removes the subclass. The subclass and every
 * Shell_NotifyIcon call share the id 41, which ties them together.
 */
using System.Runtime.InteropServices;

namespace AIWritingPal;

/// <summary>
/// Notification-area icon: left click brings the window forward, right click offers Open and
/// Exit. Shell_NotifyIcon has no WinRT projection; its callback arrives through a subclass of
/// our own window.
/// </summary>
public sealed class Tray : IDisposable
{
    /// <summary>
    /// WM_APP_TRAY is the private callback message the shell sends to the window, and the mouse
    /// codes are compared against the low word of its lParam.
    /// </summary>
    const int WM_APP_TRAY = 0x8029, WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_LBUTTONDBLCLK = 0x0203;
    const int NIM_ADD = 0, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    readonly nint _hwnd;
    readonly Action _open, _exit;
    /// <summary>
    /// The delegate is held in a field so the garbage collector keeps it alive while native code
    /// still has the callback pointer.
    /// </summary>
    readonly SubclassProc _proc;
    /// <summary>
    /// Set only when NIM_ADD succeeds, so Show adds the icon once and Hide deletes only an icon
    /// that was actually added.
    /// </summary>
    bool _shown;
    nint _icon;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);
    [DllImport("comctl32.dll")] static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint data);
    [DllImport("comctl32.dll")] static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc proc, nuint id);
    [DllImport("comctl32.dll")] static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint LoadImage(nint inst, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);
    [DllImport("user32.dll")] static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

    public Tray(nint hwnd, Action open, Action exit)
    {
        _hwnd = hwnd; _open = open; _exit = exit;
        _proc = WndProc;
        // The subclass id 41 must match the one passed to RemoveWindowSubclass in Dispose.
        SetWindowSubclass(hwnd, _proc, 41, 0);
    }

    public void Show(string tip)
    {
        if (_shown) return;
        var data = Data();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        data.uCallbackMessage = WM_APP_TRAY;
        // The icon is loaded once and destroyed with the tray.
        if (_icon == 0) _icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"), 1, 16, 16, 0x10);
        data.hIcon = _icon;
        data.szTip = tip;
        // Shell_NotifyIcon returns false when the add fails, so _shown stays false and a later
        // Show tries again.
        _shown = Shell_NotifyIcon(NIM_ADD, ref data);
        Timing.Log($"tray: {(_shown ? "shown" : "could not be added")}");
    }

    public void Hide()
    {
        if (!_shown) return;
        var data = Data();
        // Deletion needs only the hWnd and uID that Data fills in to find the icon.
        Shell_NotifyIcon(NIM_DELETE, ref data);
        _shown = false;
    }

    public void Dispose()
    {
        Hide();
        DestroyIcon(_icon);
        RemoveWindowSubclass(_hwnd, _proc, 41);
    }

    /// <summary>
    /// cbSize tells the shell which struct layout is being passed, and hWnd plus uID 41 identify
    /// this icon.
    /// </summary>
    NOTIFYICONDATA Data() => new() { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _hwnd, uID = 41, szTip = "" };

    nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (msg == WM_APP_TRAY)
        {
            // The low 16 bits of lParam carry the mouse event. For example, a right-button release
            // gives 0x0205 and opens the menu.
            int ev = (int)(lParam.ToInt64() & 0xFFFF);
            if (ev is WM_LBUTTONUP or WM_LBUTTONDBLCLK) _open();
            else if (ev == WM_RBUTTONUP) Menu();
            // Returning 0 marks the tray message as handled, and all other messages go on to the
            // window's next procedure.
            return 0;
        }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    void Menu()
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, 0, 1, L10n.T("win.tray.open"));
        AppendMenu(menu, 0, 2, L10n.T("win.menu.exit"));
        GetCursorPos(out var p);
        // Without this the menu would not dismiss when clicking away from it.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen item id, 1 or 2, instead of posting a
        // command, and it returns 0 when the menu is dismissed.
        int chosen = TrackPopupMenu(menu, 0x0100 /* TPM_RETURNCMD */, p.X, p.Y, 0, _hwnd, 0);
        DestroyMenu(menu);
        if (chosen == 1) _open();
        else if (chosen == 2) _exit();
    }

    delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);
}
