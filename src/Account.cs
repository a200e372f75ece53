using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using Windows.Security.Credentials;

namespace AIWritingPal;

/// <summary>Who is signed in: a device, one server, one user.</summary>
public sealed record AccountInfo(string Token, int Device, int UserId, string Name, string Email)
{
    /// <summary>Tells users apart per server.</summary>
    public string Key => $"u{UserId}-{Account.Server.Host}";
}

public sealed class ApiException(int status, string code) : Exception($"{status} {code}")
{
    /// <summary>0 when the sign-in failed on this side: cancelled, timed out, or a bad callback.</summary>
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>The device token, signing in through the browser, and the calls to the server's API.</summary>
public static class Account
{
    /// <summary>
    /// Read once, when the type is first used. An empty AWP_SERVER counts as unset. The host then
    /// keys both the token file and the profile, so each server keeps its own account.
    /// </summary>
    public static readonly Uri Server =
        new(Environment.GetEnvironmentVariable("AWP_SERVER") is { Length: > 0 } env ? env : "https://app-server.example");

    public static string Origin => Server.GetLeftPart(UriPartial.Authority);

    /// <summary>The token, cached once read.</summary>
    private static string? _token;

    /// <summary>
    /// One file per host, so changing AWP_SERVER never sends one server's token to another.
    /// </summary>
    private static string TokenFile => Path.Combine(Defaults.DataDir, "account-" + Server.Host + ".bin");

    private static string ProfileKey => "account.profile." + Server.Host;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The sign-in page hands its code back to aiwritingpal://auth?code=….</summary>
    private static TaskCompletionSource<Uri>? _waiting;

    /// <summary>null when signed out. AWP_DEVICE_TOKEN with AWP_ACCOUNT is the whole account, for the server
    /// tests: they need no browser.</summary>
    public static AccountInfo? Load()
    {
        // The test account is used only when AWP_ACCOUNT also parses. Otherwise sign-in falls
        // through to the stored profile.
        if (Environment.GetEnvironmentVariable("AWP_DEVICE_TOKEN") is { Length: > 0 } env)
        {
            var account = Environment.GetEnvironmentVariable("AWP_ACCOUNT");
            if (account is { Length: > 0 } && Parse(account, env) is { } fromEnv)
            {
                // Cached so that Token, and so every Request, uses this token rather than the
                // file.
                _token = env;
                return fromEnv;
            }
        }

        var prof = Defaults.Node(ProfileKey) as JsonObject;
        var tok = Token;
        // Both halves must be present: a profile without a readable token is signed out.
        if (prof == null || tok == null)
            return null;

        return Parse(prof.ToJsonString(), tok);
    }

    private static AccountInfo? Parse(string json, string token)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var root = d.RootElement;
            return new AccountInfo(token, Json.Int(root, "device"), Json.Int(root, "userId"),
                Json.Str(root, "name") ?? "", Json.Str(root, "email") ?? "");
        }
        catch { return null; }
    }

    public static string? Token
    {
        get
        {
            // A file that cannot be read or decrypted gives null. Nothing is cached then, so the
            // next read tries the file again.
            if (_token != null)
                return _token;
            try
            {
                if (!File.Exists(TokenFile))
                    return null;
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser);
                _token = Encoding.UTF8.GetString(bytes);
            }
            catch { _token = null; }
            return _token;
        }
    }

    /// <summary>Keeps the profile in the prefs and the token encrypted for the current user.</summary>
    public static void Save(AccountInfo info)
    {
        // Set before the file write, so this process stays signed in even if the write fails. The
        // next launch then finds no token.
        _token = info.Token;
        Defaults.SetNode(ProfileKey, new JsonObject
        {
            ["device"] = info.Device,
            ["userId"] = info.UserId,
            ["name"] = info.Name,
            ["email"] = info.Email,
        });
        try
        {
            File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(info.Token), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { Timing.Log("token not saved: " + e.Message); }
    }

    public static void Clear()
    {
        // Cleared first. A failed delete is ignored, but the profile is already gone, so Load
        // still returns null.
        _token = null;
        Defaults.Remove(ProfileKey);
        try { File.Delete(TokenFile); } catch { }
    }

    /// <summary>One API call on this server; a failure status throws with the server's error code.</summary>
    public static async Task<JsonElement> Request(string method, string path, JsonNode? body = null, bool auth = true)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), new Uri(Server, "/api/v1" + path));
        req.Headers.Accept.ParseAdd("application/json");
        // Sent only when asked and when a token exists. The code exchange passes auth: false
        // because it runs before there is one.
        if (auth && Token is { } t)
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        var doc = default(JsonElement);
        try
        {
            // An empty body parses as {}, so the error lookup still works. A body that is not JSON
            // leaves doc as default, with ValueKind Undefined.
            using var d = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
            doc = d.RootElement.Clone();
        }
        catch { /* a gateway error page is not JSON: surface the status */ }

        if (!resp.IsSuccessStatusCode)
        {
            var code = Json.Obj(doc, "error") is { } err ? Json.Str(err, "code") : null;
            // Without an error code in the body the code is built from the status: a bare 502
            // becomes "http_502".
            throw new ApiException((int)resp.StatusCode, code ?? "http_" + (int)resp.StatusCode);
        }
        return doc;
    }

    /// <summary>Reports a browser bounce back. True when there was a sign-in waiting for this URL.</summary>
    public static bool Callback(string text)
    {
        var i = text.IndexOf("aiwritingpal://", StringComparison.OrdinalIgnoreCase);
        return i >= 0 && Uri.TryCreate(text[i..].Trim().Trim('"'), UriKind.Absolute, out var uri)
            && _waiting?.TrySetResult(uri) == true;
    }

    /// <summary>Registers the aiwritingpal:// scheme for the current user, so the browser hands the sign-in
    /// back to this executable.</summary>
    private static void RegisterProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (exe == null)
                return;
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\aiwritingpal");
            k.SetValue("", "URL:AIWritingPal");
            k.SetValue("URL Protocol", "");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            // %1 is quoted so a URL holding & or spaces arrives as one argument.
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch (Exception e) { Timing.Log("protocol not registered: " + e.Message); }
    }

    /// <summary>Opens the site's own sign-in page and exchanges the one-shot code.
    /// The challenge is the state; a callback with another state is refused.</summary>
    public static async Task<AccountInfo> SignIn()
    {
        RegisterProtocol();
        // 24 characters from a 32-letter alphabet is 5 bits each, 120 bits in all. The alphabet
        // leaves out l, o, 0 and 1.
        var state = string.Create(24, 0, (span, _) =>
        {
            const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
            for (var i = 0; i < span.Length; i++)
                span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        });
        // A second sign-in cancels the first; the first one's await sees IsCanceled and throws
        // "cancelled".
        _waiting?.TrySetCanceled();
        // Continuations run asynchronously, so Callback's TrySetResult returns at once instead of
        // running the token exchange on its caller's thread.
        var waiting = _waiting = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);

        Process.Start(new ProcessStartInfo(new Uri(Server, "/app/auth?state=" + state).ToString()) { UseShellExecute = true });
        if (await Task.WhenAny(waiting.Task, Task.Delay(TimeSpan.FromMinutes(10))) != waiting.Task || waiting.Task.IsCanceled)
        {
            // Completing the source on timeout makes a late callback return false.
            waiting.TrySetCanceled();
            throw new ApiException(0, "cancelled");
        }

        var q = HttpUtility.ParseQueryString(waiting.Task.Result.Query);
        // The state must match exactly; a callback meant for an earlier sign-in is refused here.
        if (q["state"] != state || q["code"] is not { Length: > 0 } code)
            throw new ApiException(0, "bad_callback");

        var res = await Request(
            "POST",
            "/devices/exchange",
            new JsonObject { ["code"] = code, ["name"] = Environment.MachineName, ["platform"] = "windows" },
            auth: false);
        var user = Json.Obj(res, "user") ?? default;
        var info = new AccountInfo(Json.Str(res, "token") ?? "", Json.Int(res, "device"), Json.Int(user, "id"),
            Json.Str(user, "name") ?? "", Json.Str(user, "email") ?? "");
        // An empty token is refused before Save, so the stored account is left as it was.
        if (info.Token.Length == 0)
            throw new ApiException(0, "no_token");
        Save(info);
        return info;
    }
}
