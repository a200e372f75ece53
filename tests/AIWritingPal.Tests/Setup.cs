using System.Runtime.CompilerServices;

namespace AIWritingPal.Tests;

static class Setup
{
    /// <summary>Runs before any test touches Defaults: a throwaway data folder, and English.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("AWP_DATA_DIR", "test-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("AWP_LANG", "en");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Defaults.DataDir, true); } catch { }
        };
    }

    /// <summary>A fresh store in its own folder.</summary>
    internal static Store NewStore() =>
        new(Path.Combine(Path.GetTempPath(), "awp-tests", Guid.NewGuid().ToString("N"), "drafts.sqlite"));
}
