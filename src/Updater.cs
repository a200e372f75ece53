using Velopack;
using Velopack.Sources;

namespace AIWritingPal;

/// <summary>
/// Automatic updates, through Velopack. The installed copy checks the update feed,
/// downloads a newer version while it runs, and applies it the next time it closes.
///
/// Installs that were not made by the installer have no way to update themselves and
/// Available is false then, so the app says nothing about updates instead of failing.
/// </summary>
public static class Updater
{
    /// <summary>
    /// The environment variable, when set and non-empty, replaces the default feed; an empty value
    /// falls back to the Account origin.
    /// </summary>
    private static readonly string Feed =
        Environment.GetEnvironmentVariable("AWP_UPDATE_URL") is { Length: > 0 } forced
        ? forced
        : Account.Origin + "/dl/win/";

    private static UpdateManager? _manager;
    private static UpdateManager? Manager
    {
        get
        {
            // Creation is retried on each access until it succeeds, since a failure is logged and
            // leaves _manager null.
            try { return _manager ??= new UpdateManager(new SimpleWebSource(Feed)); }
            catch (Exception e) { Timing.Log("updater: " + e.Message); return null; }
        }
    }

    /// <summary>
    /// False both when the manager cannot be built and when the copy was not installed by the
    /// installer.
    /// </summary>
    public static bool Available => Manager?.IsInstalled == true;

    /// <summary>What is running. Falls back to the assembly version.</summary>
    public static string Version => Manager is { IsInstalled: true } m && m.CurrentVersion is { } current ? current.ToString() : AppVersion;

    public static string AppVersion
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>A version already downloaded and waiting to be applied on restart.</summary>
    private static UpdateInfo? _ready;

    /// <summary>
    /// Guards against overlapping checks; it is not locked, so it relies on checks starting from
    /// one thread.
    /// </summary>
    private static bool _busy;

    public static string? Ready => _ready?.TargetFullRelease.Version.ToString();

    public static bool Automatic
    {
        // Updating is on unless the user has stored false.
        get => Defaults.Bool("autoUpdate") ?? true;
        set => Defaults.Set("autoUpdate", value);
    }

    /// <summary>
    /// Looks for a newer version, downloads it if there is one, and readies it to be
    /// applied. Returns the version waiting to take effect, or null when there is none.
    /// </summary>
    public static async Task<string?> Check()
    {
        // A check already running or an uninstallable copy returns the last ready version rather
        // than waiting.
        if (!Available || _busy) return Ready;
        _busy = true;
        try
        {
            var m = Manager!;
            var info = await m.CheckForUpdatesAsync();
            if (info is null) return Ready;

            // The download must finish before _ready is set, so Ready never names a version that
            // is not on disk.
            await m.DownloadUpdatesAsync(info);
            _ready = info;
            // Schedules a quiet apply for when the app exits, so a user who never presses Restart
            // still gets the update without the app opening again.
            m.WaitExitThenApplyUpdates(info, silent: true, restart: false);
            Timing.Log("update downloaded: " + Ready);
            return Ready;
        }
        catch (Exception e)
        {
            // Network and feed errors are only logged; the previous ready version, if any, stays
            // valid.
            Timing.Log("update check failed: " + e.Message);
            return Ready;
        }
        finally { _busy = false; }
    }

    /// <summary>Applies a finished download by restarting. The user asks for this.</summary>
    public static void Restart()
    {
        // Does nothing until a check has downloaded something.
        if (_ready is null || Manager is null) return;
        try { Manager.ApplyUpdatesAndRestart(_ready); }
        catch (Exception e) { Timing.Log("update apply failed: " + e.Message); }
    }
}
