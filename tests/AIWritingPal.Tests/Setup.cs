using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AIWritingPal.Tests;

static class Setup
{
    /// <summary>The loopback port the account tests listen on; AWP_SERVER points there.</summary>
    internal static int Port;

    private static readonly string Stores = Path.Combine(Path.GetTempPath(), "awp-tests-" + Environment.ProcessId);

    /// <summary>Runs before any test touches Defaults or Account: a throwaway data folder, English,
    /// and a server address on this machine.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // A copy loaded on its own (the language tests) keeps the settings the first copy made.
        if (System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Setup).Assembly) != System.Runtime.Loader.AssemblyLoadContext.Default) return;
        Environment.SetEnvironmentVariable("AWP_DATA_DIR", "test-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("AWP_LANG", "en");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("AWP_SERVER", $"http://127.0.0.1:{Port}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Defaults.DataDir, true); } catch { }
            try { Directory.Delete(Stores, true); } catch { }
        };
    }

    /// <summary>A fresh store in its own folder.</summary>
    internal static Store NewStore() => new(Path.Combine(Stores, Guid.NewGuid().ToString("N"), "drafts.sqlite"));

    internal static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>A draft saved the way the page's store "save" reaches the store.</summary>
    internal static DocRow Write(this Store s, string uid, string text, int ySeq = 0, int snapSeq = 0, bool touch = true)
    {
        var title = text.StartsWith("# ") ? text[2..].Split('\n')[0] : "";
        return s.SaveState(uid, System.Text.Encoding.UTF8.GetBytes(text), ySeq, snapSeq, title, text,
            text.Split(' ', '\n').Count(w => w.Length > 0), "en", touch)!;
    }
}
