using Microsoft.Win32;

namespace AIWritingPal;

/// <summary>
/// The app asking Windows to start it at sign-in, through the current user's Run key in the
/// registry rather than our own defaults.
/// </summary>
public static class LoginItem
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "AIWritingPal";
    public const string Flag = "--background";

    static string? Exe => Environment.ProcessPath;

    public static bool IsOn
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // The entry counts as on only when it mentions this executable's path, compared
                // case-insensitively. An entry pointing at another install reads as off, and so
                // does any registry error.
                return key?.GetValue(Name) is string s && Exe is { } e && s.Contains(e, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so spaces in it survive, and the flag lets LaunchedAtLogin
            // recognise the launch. With no known process path, the entry is removed instead.
            if (on && Exe is { } e) key.SetValue(Name, $"\"{e}\" {Flag}");
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception e) { Timing.Log($"login item: {e.Message}"); }
    }

    /// <summary>True when this launch carries the flag the registry entry passes.</summary>
    public static bool LaunchedAtLogin => Environment.GetCommandLineArgs().Contains(Flag);
}
