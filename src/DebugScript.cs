namespace AIWritingPal;

/// <summary>
/// A scripted run: AWP_SCRIPT names a text file of command ids, one a line. Once the page has
/// loaded, each runs through the model in order; files the commands save land beside the script
/// instead of going through the save picker.
/// </summary>
public static class DebugScript
{
    private static readonly string? Script =
        Environment.GetEnvironmentVariable("AWP_SCRIPT") is { Length: > 0 } f ? Path.GetFullPath(f) : null;

    private static bool _started;

    public static bool Asked => Script != null;

    /// <summary>The script's folder, where saved files are written.</summary>
    public static string? SaveDir => Script == null ? null : Path.GetDirectoryName(Script);

    /// <summary>Runs the script once, on the first call after the page has loaded.</summary>
    public static async void StartIfAsked(AppModel model)
    {
        if (Script == null || _started) return;
        _started = true;
        try
        {
            foreach (var line in File.ReadAllLines(Script).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                Timing.Log("[script] " + line);
                model.Run(line);
                // Each command gets time to reach the page before the next one.
                await Task.Delay(600);
            }
            Timing.Log("[script] done");
        }
        catch (Exception e) { Timing.Log("[script] failed: " + e.Message); }
    }
}
