/*
 * Exercises Account against an HttpListener on the loopback port Setup chose, which is also where
 * AWP_SERVER points. Each call starts on a background task that waits briefly, while Serve accepts
 * exactly one request, records its body, sends the chosen status and body, and then waits for the
 * call. The tests check four things: the request's method, path, Authorization header and body;
 * the parsed reply; how error statuses turn into ApiException; and that a sign-in callback is
 * refused when none is waiting.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AIWritingPal.Tests;

/// <summary>Job 16: the device account and calls to the server, against a listener on this machine.</summary>
public class AccountTests
{
    /// <summary>Answers one request with the given status and body, and hands back what came in.</summary>
    private static async Task<(HttpListenerRequest Request, string Body)> Serve(Task call, int status, string body)
    {
        // A new listener per call, so each Serve handles exactly one request and frees the port
        // when it returns.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Setup.Port}/");
        listener.Start();
        // Blocks until the started call connects; nothing else is accepted.
        var ctx = await listener.GetContextAsync();
        // The body is read before replying, so the returned string is what the client actually
        // sent.
        var got = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        ctx.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
        // Closing the response completes it, which lets the client's await finish.
        ctx.Response.Close();
        // WhenAny does not rethrow the call's failure; the caller awaits the call itself. The 5000
        // ms cap stops a call that never finishes from holding up the return.
        await Task.WhenAny(call, Task.Delay(5000));
        return (ctx.Request, got);
    }

    /// <summary>
    /// The 200 ms delay gives Serve time to start listening before the request goes out; Task.Run
    /// keeps the call off the test's own flow.
    /// </summary>
    private static Task<T> Start<T>(Func<Task<T>> work) => Task.Run(async () => { await Task.Delay(200); return await work(); });

    [Fact]
    public async Task SignedInCallsCarryTheDeviceTokenAndReadTheAnswer()
    {
        // Account.Load is expected to build its AccountInfo from these two variables.
        Environment.SetEnvironmentVariable("AWP_DEVICE_TOKEN", "tok-123");
        Environment.SetEnvironmentVariable("AWP_ACCOUNT", """{"device":4,"userId":9,"name":"Ada","email":"ada@example.com"}""");
        var info = Account.Load()!;
        Assert.Equal(new AccountInfo("tok-123", 4, 9, "Ada", "ada@example.com"), info);
        // The expected Key joins the user id 9 and the server host 127.0.0.1.
        Assert.Equal("u9-127.0.0.1", info.Key);

        var call = Start(() => Account.Request("PATCH", "/me/prefs", new JsonObject { ["theme"] = "ink" }));
        var (req, body) = await Serve(call, 200, """{"prefs":{"theme":"ink"}}""");
        // The path given to Request is sent under /api/v1.
        Assert.Equal(("PATCH", "/api/v1/me/prefs"), (req.HttpMethod, req.Url!.AbsolutePath));
        Assert.Equal("Bearer tok-123", req.Headers["Authorization"]);
        Assert.Equal("""{"theme":"ink"}""", body);
        Assert.Equal("ink", Json.Str(Json.Obj(await call, "prefs")!.Value, "theme"));

        // With auth: false no bearer header is sent, and an empty reply body still comes back as a
        // JSON object.
        var exchange = Start(() => Account.Request("POST", "/devices/exchange", new JsonObject { ["code"] = "c" }, auth: false));
        var (plain, _) = await Serve(exchange, 200, "");
        Assert.Null(plain.Headers["Authorization"]);
        Assert.Equal(System.Text.Json.JsonValueKind.Object, (await exchange).ValueKind);
    }

    [Fact]
    public async Task FailuresCarryTheServersCodeOrTheStatus()
    {
        var refused = Start(() => Account.Request("GET", "/me/usage"));
        // A JSON error body supplies its error.code as the exception's Code.
        await Serve(refused, 402, """{"error":{"code":"quota_exceeded","message":"No"}}""");
        var e = await Assert.ThrowsAsync<ApiException>(() => refused);
        Assert.Equal((402, "quota_exceeded"), (e.Status, e.Code));

        var gateway = Start(() => Account.Request("GET", "/me/usage"));
        // A body that is not JSON falls back to "http_" plus the status, here "http_502".
        await Serve(gateway, 502, "<html>Bad gateway</html>");
        e = await Assert.ThrowsAsync<ApiException>(() => gateway);
        Assert.Equal((502, "http_502"), (e.Status, e.Code));
    }

    [Fact]
    public void ACallbackWithNoSignInWaitingIsRefused()
    {
        // No sign-in is waiting, so even a well-formed callback argument returns false.
        Assert.False(Account.Callback("\"C:\\app.exe\" \"aiwritingpal://auth?code=x&state=y\""));
        Assert.False(Account.Callback("--new"));
    }
}
