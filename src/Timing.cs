using System.IO;

namespace AIWritingPal;

/// <summary>
/// A timing log for speed work. Every mark gets the time taken since the process
/// started, so a slow launch names the step that is slow instead of just
/// reading slow from outside the window.
///
/// The log is rotated at each launch, so the file only ever holds the latest run
/// and cannot grow without bound.
/// </summary>
public static class Timing
{
    public static string File => Path.Combine(Defaults.DataDir, "log.txt");
    /// <summary>
    /// Times are measured from process start, not from first use of this class, so work before it
    /// counts too.
    /// </summary>
    private static readonly DateTime Start = System.Diagnostics.Process.GetCurrentProcess().StartTime;

    // Each label is marked once, so a repeated call does not add a second line.
    private static readonly HashSet<string> Seen = new();
    private static readonly object Gate = new();

    public static void Mark(string label)
    {
        // Only the label check is locked here; Log takes the lock again for the write.
        lock (Gate) { if (!Seen.Add(label)) return; }
        Log("[timing] " + label);
    }

    public static void Log(string line)
    {
        var elapsed = (long)(DateTime.Now - Start).TotalMilliseconds;
        lock (Gate)
        {
            // The elapsed time is padded to seven characters so the columns line up, for example "
            // 312 ms  started".
            try { System.IO.File.AppendAllText(File, $"{elapsed,7} ms  {line}{Environment.NewLine}"); }
            catch { /* logging is diagnostic only and must not register as an app fault */ }
        }
    }

    /// <summary>Moves the previous run's log aside, so the current one starts empty.</summary>
    public static void Rotate()
    {
        try
        {
            var previous = File + ".previous";
            // Only one earlier run is kept; each rotation overwrites the last ".previous".
            if (System.IO.File.Exists(File)) System.IO.File.Copy(File, previous, overwrite: true);
            try { System.IO.File.Delete(File); } catch { }
        }
        catch { }
    }
}
