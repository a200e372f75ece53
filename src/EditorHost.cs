using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;

namespace AIWritingPal;

/// <summary>The WebView2 that hosts the editor.</summary>
public sealed class EditorHost
{
    public WebView2 View { get; } = new();

    CoreWebView2 Core => View.CoreWebView2;

    public EditorHost()
    {
    }

    static readonly Dictionary<string, string> Mime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".woff2"] = "font/woff2",
        [".woff"] = "font/woff",
    };

    readonly string _pageDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Assets", "editor"));
    readonly string _origin = Account.Origin;   // the account service's origin

    /// <summary>Receives app messages from the page.</summary>
    public Action<string, JsonElement> OnMessage = (_, _) => { };
    /// <summary>Store operations we still answer. Returning null means negative-cached so WebUI falls back.</summary>
    public Func<string, JsonElement, object?> OnStore = (_, _) => null;
    /// <summary>Access token provider for the /api/ route.</summary>
    public Func<string?> Token = () => null;
    /// <summary>The editor became usable.</summary>
    public bool IsReady { get; private set; }
    int _callId;
    readonly Dictionary<int, TaskCompletionSource<JsonElement?>> _calls = [];

    /// <summary>Creates the WebView2 environment and navigates to the engine bundle.</summary>
    public async Task StartAsync(Prefs prefs, JsonObject first, bool signedIn, JsonNode? place)
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions { Language = L10n.Lang };
            // Chromium's own scrollbars are white; overlay scrollbars
            // draw over the page, which is also what macOS WebKit does.
            try { options.ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay; } catch { }
            var env = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, Path.Combine(Defaults.DataDir, "WebView2"), options);
            await View.EnsureCoreWebView2Async(env);
            var core = View.CoreWebView2;
            Timing.Mark("webview.created");
            Timing.Log("webview2 " + env.BrowserVersionString);

            var settings = core.Settings;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.AreDevToolsEnabled = Defaults.TestSet != null;   // for harness runs only

            // The app's own origin serves the assets, and the account service's
            // origin carries the session: the
            // app reaches it with Bearer tokens instead of cookies.
            core.AddWebResourceRequestedFilter(_origin + "/__app/*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter(_origin + "/api/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnResource;
            core.WebMessageReceived += OnWebMessage;
            core.NavigationStarting += OnNavigating;
            core.NewWindowRequested += (_, e) => { e.Handled = true; Open(e.Uri); };
            core.ContextMenuRequested += OnContextMenu;

            // After a crash the page must send "ready" again before IsReady is true, so callers
            // treat the editor as unusable until the reload finishes.
            core.ProcessFailed += (_, e) =>
            {
                Timing.Log("webview process failed: " + e.ProcessFailedKind);
                IsReady = false;
                try { core.Reload(); } catch { }
            };

            // Engine boot runs before engine scripts in the page world
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BootScript(prefs, first, signedIn, place));
            core.Navigate(_origin + "/__app/index.html");
        }
        catch (Exception ex)
        {
            Timing.Log("webview failed: " + ex);
            // Startup failure is reported through the same "failed" channel as page messages, with
            // the exception text in "message".
            OnMessage("failed", JsonDocument.Parse(new JsonObject { ["message"] = ex.Message }.ToJsonString()).RootElement);
        }
    }

    void OnResource(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var path = new Uri(e.Request.Uri).AbsolutePath;
            if (path.StartsWith("/api/", StringComparison.Ordinal))
            {
                // Account calls go through the app; the token never reaches WebUI.
                var token = Token();
                // Without a token the request never leaves the app: the page gets a 401 with a
                // JSON error body it can show.
                if (token == null)
                {
                    var denied = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                        "{\"error\":{\"code\":\"unauthenticated\",\"message\":\"Sign in\"}}"));
                    e.Response = sender.Environment.CreateWebResourceResponse(denied.AsRandomAccessStream(), 401, "Unauthorized", "Content-Type: application/json");
                    return;
                }
                // The request goes on to the account service unchanged except for this header; no
                // response is set, so WebView2 performs the real fetch.
                e.Request.Headers.SetHeader("Authorization", "Bearer " + token);
                return;
            }
            // Only /__app/ and /api/ are filtered, so any path that is not /api/ here starts with
            // "/__app/" and the slice is safe. Percent-escapes are decoded before the path is
            // joined, so "%2e%2e" segments are resolved by GetFullPath below.
            var rel = Uri.UnescapeDataString(path["/__app/".Length..]).Replace('/', Path.DirectorySeparatorChar);
            var file = Path.GetFullPath(Path.Combine(_pageDir, rel));
            // The trailing separator in the prefix test keeps a sibling folder such as "editor2"
            // from passing as inside _pageDir; anything outside it, or missing, gets an empty 404.
            if (!file.StartsWith(_pageDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            {
                e.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // Extensions not in the table are served as application/octet-stream; the lookup
            // ignores case, so ".JS" matches ".js".
            var type = Mime.TryGetValue(Path.GetExtension(file), out var t) ? t : "application/octet-stream";
            // no-store makes each reload read the bundled files again instead of a cached copy.
            e.Response = sender.Environment.CreateWebResourceResponse(File.OpenRead(file).AsRandomAccessStream(),
                200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store");
        }
        catch (Exception ex)
        {
            Timing.Log("resource failed: " + ex.Message);
        }
    }

    void OnNavigating(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The sealed page may navigate only to app-origin files. Anything
        // that reaches here is new-window or hyperlink intent: it opens in
        // the default browser.
        if (e.Uri.StartsWith(_origin + "/__app/", StringComparison.OrdinalIgnoreCase)) return;
        e.Cancel = true;
        Open(e.Uri);
    }

    /// <summary>Opens http/https/mailto links in the default handler.</summary>
    public static void Open(string url)
    {
        // Other schemes, such as file: or javascript:, are dropped without a message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "mailto")) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Set by the window so platform actions can join the platform context menu.</summary>
    public Action<CoreWebView2ContextMenuRequestedEventArgs, CoreWebView2Environment>? ExtendContextMenu;

    static readonly HashSet<string> Kept = new()
    {
        "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "undo", "redo",
        "spellcheck", "addToDictionary", "writingDirection", "copyLinkLocation", "copyLink",
        "emoji",
    };

    void OnContextMenu(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // The native menu holds Cut, Copy, Paste and the Spelling
        // commands; visible-boundary separators stand, duplicates stay out.
        try
        {
            // The walk runs backwards so RemoveAt does not shift items that are still to be
            // checked.
            for (var i = e.MenuItems.Count - 1; i >= 0; i--)
            {
                var item = e.MenuItems[i];
                // Separators are kept for now and tidied after the platform items are added, since
                // ExtendContextMenu can change which groups border them.
                if (item.Kind == CoreWebView2ContextMenuItemKind.Separator || Kept.Contains(item.Name) ||
                    item.Name.StartsWith("spellcheck", StringComparison.OrdinalIgnoreCase)) continue;
                e.MenuItems.RemoveAt(i);
            }
            ExtendContextMenu?.Invoke(e, sender.Environment);
            // A separator survives only between two groups, never at either end
            for (var i = e.MenuItems.Count - 1; i >= 0; i--)
                if (e.MenuItems[i].Kind == CoreWebView2ContextMenuItemKind.Separator &&
                    (i == e.MenuItems.Count - 1 || i == 0 ||
                     e.MenuItems[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
                    e.MenuItems.RemoveAt(i);
        }
        catch (Exception ex) { Timing.Log("context menu: " + ex.Message); }
    }

    /// <summary>Engine boot in the page world: locale, keys, focus-mode bridge.</summary>
    static string BootScript(Prefs prefs, JsonObject first, bool signedIn, JsonNode? place)
    {
        var boot = new JsonObject
        {
            ["locale"] = L10n.Locale, ["lang"] = L10n.Lang, ["base"] = "",
            ["api"] = "/api/v1", ["csrf"] = "", ["user"] = null,
            ["urls"] = new JsonObject(), ["prefs"] = prefs.ForWeb,
            ["platform"] = "mac",          // the page still gates English-only commands on "mac"
            ["shell"] = "windows",         // WebView2 hosts always carry this marker
            ["mac_doc"] = first.DeepClone(), ["mac_signed_in"] = signedIn,
            ["mac_place"] = place?.DeepClone(), ["mac_session"] = Defaults.String("session.settings"),
            ["site"] = Account.Origin + (L10n.Locale == "en" ? "" : "/" + L10n.Locale),
        };
        // The page's own key dispatcher reports the chord; the native table owns it
        var keys = new JsonObject();
        // Hint commands and commands with no chord are left out. "mod" becomes "ctrl", so "mod+b"
        // is looked up as "ctrl+b", the key the page's keydown handler builds.
        foreach (var cmd in CommandTable.Commands)
            if (!cmd.Hint && !string.IsNullOrEmpty(cmd.Keys))
                keys[cmd.Keys.Replace("mod", "ctrl")] = cmd.Id;
        // Set after the loop, so this chord wins over any table entry that has the same keys.
        keys["ctrl+."] = "view.focus";
        // The tokens are replaced with raw JSON or script text, so L10n.Raw must already be a
        // valid script literal.
        return
@"(() => {
  if (window.top !== window) return;
  const send = (m) => { try { chrome.webview.postMessage(m); } catch (e) {} };
  let n = 0; const waits = new Map();
  window.__awpReply = (id, v) => { const r = waits.get(id); waits.delete(id); if (r) r(v); };
  window.__awpDone = (id, v, error) => send({ ch: 'call', id, v: v === undefined ? null : v, error: error || null });
  window.webkit = { messageHandlers: {
    awp: { postMessage: (m) => send({ ch: 'awp', m }) },
    store: { postMessage: (m) => new Promise((res) => { const id = ++n; waits.set(id, res); send({ ch: 'store', id, m }); }) },
  } };
  const event = (m) => send({ ch: 'awp', m });
  addEventListener('error', (e) => event({ type: 'log', message: e.message + ' @ ' + e.filename + ':' + e.lineno }));
  addEventListener('unhandledrejection', (e) => event({ type: 'log', message: 'unhandled: ' + (e.reason && e.reason.stack || e.reason) }));
  const CODES = { Period: '.', Comma: ',', Slash: '/', Backslash: '\\', Enter: 'enter', NumpadEnter: 'enter' };
  const KEYS = __KEYS__;
  addEventListener('keydown', (e) => {
    if (e.isComposing || e.keyCode === 229) return;
    const key = e.code.startsWith('Key') ? e.code.slice(3).toLowerCase() : e.code.startsWith('Digit') ? e.code.slice(5) : CODES[e.code] || e.key.toLowerCase();
    const combo = (e.ctrlKey ? 'ctrl+' : '') + (e.altKey ? 'alt+' : '') + (e.shiftKey ? 'shift+' : '') + key;
    const id = KEYS[combo];
    if (!id) return;
    e.preventDefault(); e.stopImmediatePropagation();
    event({ type: 'run', id });
  }, true);
  // Focus mode: the title bar returns when the pointer reaches the top edge. Typing: any pointer move ends it.
  let last = 0;
  addEventListener('mousemove', (e) => {
    const now = Date.now();
    if (e.clientY < 6) { event({ type: 'pointerTop' }); last = now; return; }
    if (now - last > 250) { last = now; event({ type: 'pointer', y: e.clientY }); }
  }, true);
  addEventListener('mousedown', () => event({ type: 'pointer', y: 99, down: true }), true);
  window.__awpInline = { 'awp-boot': __BOOT__, 'awp-i18n': __DICT__ };
})();"
            .Replace("__KEYS__", keys.ToJsonString()).Replace("__DICT__", L10n.Raw).Replace("__BOOT__", boot.ToJsonString());
    }

    void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // WebUI's store world and app messages share the MessageReceived path
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            // The element is cloned because doc is disposed when this handler returns.
            var msg = doc.RootElement.Clone();
            var ch = Json.Str(msg, "ch");
            if (ch == "store")
            {
                var body = msg.GetProperty("m");
                var result = OnStore(Json.Str(body, "op") ?? "", body);
                // The store answers with the value itself, not an {ok, v} envelope;
                // a missed operation is null and negative-cached
                var reply = result == null ? "null" : result is bool b ? (b ? "true" : "false") : result is JsonNode n ? n.ToJsonString() : Json.Text(result);
                _ = sender.ExecuteScriptAsync($"__awpReply({Json.Int(msg, "id")}, {reply})");
            }
            else if (ch == "call")
            {
                // Replies whose id is unknown, either timed out or already answered, are ignored.
                // A page error resolves to null, the same as a timeout.
                if (!_calls.Remove(Json.Int(msg, "id"), out var waiter)) return;
                var error = Json.Str(msg, "error");
                if (error != null) { Timing.Log("page call failed: " + error); waiter.TrySetResult(null); }
                else waiter.TrySetResult(Json.Obj(msg, "v"));
            }
            else if (ch == "awp")
            {
                var body = msg.GetProperty("m");
                var type = Json.Str(body, "type") ?? "";
                // "ready" both sets IsReady and is passed on to OnMessage; only "log" is kept from
                // OnMessage.
                if (type == "ready") IsReady = true;
                if (type == "log") Timing.Log("page: " + Json.Str(body, "message"));
                else OnMessage(type, body);
            }
        }
        catch (Exception ex) { Timing.Log("message failed: " + ex.Message); }
    }

    // Command surface (native -> WebUI). The page's typed commands return their reply as JSON.

    /// <summary>Bounded call into page script; the narrow surface exposed here is the only data path to WebUI.</summary>
    public async Task<JsonElement?> Call(string expression, params (string name, object? value)[] args)
    {
        // Null before StartAsync has created the CoreWebView2; calls made that early return null
        // at once.
        var core = Core;
        if (core == null) return null;
        // Ids only grow, so a late reply to a dropped call cannot match a newer call.
        var id = ++_callId;
        // Continuations run asynchronously, so completing the waiter inside OnWebMessage does not
        // resume the caller within the event handler.
        var waiter = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = waiter;
        var argNames = string.Join(", ", args.Select(a => a.name));
        var argValues = string.Join(", ", args.Select(a => a.value is JsonNode n ? n.ToJsonString() : Json.Text(a.value)));
        // The expression runs inside an async wrapper so both plain values and promises resolve;
        // undefined becomes null. The page reports back through __awpDone on the "call" channel,
        // and the trailing "0" gives ExecuteScriptAsync a plain result instead of the promise.
        var script = $"(async ({argNames}) => {{ try {{ __awpDone({id}, (await ({expression})) ?? null); }} catch (e) {{ __awpDone({id}, null, String(e && e.message || e)); }} }})({argValues}); 0";
        try { await core.ExecuteScriptAsync(script); }
        catch (Exception ex)
        {
            // The script never ran, so no reply can arrive; drop the waiter now rather than leave
            // it in _calls.
            _calls.Remove(id);
            Timing.Log("page call: " + ex.Message);
            return null;
        }
        // A page that never answers releases the caller after 30 seconds with null; the entry is
        // dropped so a late reply finds no waiter and is ignored.
        if (await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromSeconds(30))) != waiter.Task)
        {
            _calls.Remove(id);
            Timing.Log("page call timed out: " + expression);
            return null;
        }
        return waiter.Task.Result;
    }

    /// <summary>Loads a document record into the page.</summary>
    public void Load(JsonObject record) => _ = Call("window.awpMac.load(d)", ("d", record));
    /// <summary>UIDs of documents the user opened in this instance (first is active). Other documents are offered once on activation.</summary>
    public Task SyncDocs(IEnumerable<string> uids) => Call("window.awpMac.syncDocs(u)", ("u", uids.ToArray()));
    /// <summary>Account mode: the service is the single writer, and the engine runs with no local writer at all.</summary>
    public Task SetAccount(bool on) => Call("window.awpMac.setAccount(on)", ("on", on));
    /// <summary>Forces a save and returns the record.</summary>
    public Task<JsonElement?> Flush() => Call("window.awpMac.flush()");
    /// <summary>Applies preferences.</summary>
    public void SetPrefs(Prefs p) => _ = Call("window.awpMac.setPrefs(p)", ("p", p.ForWeb));
    /// <summary>Applies or clears focus mode.</summary>
    public void SetFocus(bool on, double width) => _ = Call("window.awpMac.setFocus(on, w)", ("on", on), ("w", width));
    /// <summary>Exports the current document.</summary>
    public Task<JsonElement?> ExportAs(string format) => Call("window.awpMac.exportAs(f)", ("f", format));
    /// <summary>Takes keyboard focus into the editor.</summary>
    public void Focus()
    {
        try { View.Focus(Microsoft.UI.Xaml.FocusState.Programmatic); } catch { }
        _ = Call("window.awpMac.focus()");
    }

    /// <summary>Shows the WebView2 print dialog (Ctrl+P).</summary>
    public void Print()
    {
        try { Core?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); }
        catch (Exception ex) { Timing.Log("print: " + ex.Message); }
    }

    /// <summary>Captures the composition into a PNG file.</summary>
    public async Task<bool> Snapshot(string file)
    {
        var core = Core;
        if (core == null) return false;
        try
        {
            // File.Create overwrites an existing file; if the capture fails, a partial or empty
            // file is left behind.
            using var stream = File.Create(file);
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream.AsRandomAccessStream());
            return true;
        }
        catch (Exception ex) { Timing.Log("snapshot: " + ex.Message); return false; }
    }
}
