// Stand-in for the product's account server, which this repository does not hold: an ASP.NET Core
// minimal API with all state in memory, serving the routes the app and its writing page call.
// Sign-in and billing are plain stand-ins: the sign-in page signs in whoever fills the form, and
// every account is on the unpaid plan. Start it with
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var data = new Data(Path.Combine(AppContext.BaseDirectory, "starters.json"));

// Every /api/v1 call but the code exchange carries a device's bearer token.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/api/v1/") && path != "/api/v1/devices/exchange")
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var device = auth.StartsWith("Bearer ") ? data.ByToken(auth[7..]) : null;
        if (device == null) { await Data.Fail(401, "unauthenticated", "Sign in").ExecuteAsync(ctx); return; }
        ctx.Items["device"] = device;
    }
    await next();
});

static Device Me(HttpContext ctx) => (Device)ctx.Items["device"]!;
static async Task<JsonObject> Body(HttpRequest r)
{
    try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new(); } catch { return new(); }
}

// ---- sign-in ----

app.MapGet("/app/auth", (string? state) => Results.Content(Data.Form(state ?? "", null), "text/html; charset=utf-8"));
app.MapPost("/app/auth", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    string state = form["state"].ToString(), name = form["name"].ToString().Trim(), email = form["email"].ToString().Trim();
    if (!email.Contains('@'))
        return Results.Content(Data.Form(state, "Enter an email address."), "text/html; charset=utf-8", statusCode: 400);
    var code = data.Code(name, email);
    return Results.Redirect($"aiwritingpal://auth?code={code}&state={Uri.EscapeDataString(state)}");
});
app.MapPost("/api/v1/devices/exchange", async (HttpRequest r) =>
{
    var b = await Body(r);
    return data.Exchange(b["code"]?.GetValue<string>() ?? "", b["name"]?.GetValue<string>() ?? "", b["platform"]?.GetValue<string>() ?? "")
        is { } d ? Results.Json(new JsonObject
        {
            ["token"] = d.Token, ["device"] = d.Id,
            ["user"] = new JsonObject { ["id"] = d.User.Id, ["name"] = d.User.Name, ["email"] = d.User.Email },
        }) : Data.Fail(400, "bad_code", "The code is unknown or already used.");
});
app.MapGet("/api/v1/devices", (HttpContext ctx) => data.Lock(() => Results.Json(new JsonObject
{
    ["devices"] = new JsonArray(data.Devices.Where(d => d.User == Me(ctx).User && !d.Revoked).Select(d => (JsonNode)new JsonObject
        { ["id"] = d.Id, ["name"] = d.Name, ["last_seen_at"] = Data.Time(d.LastSeen) }).ToArray()),
})));
app.MapDelete("/api/v1/devices/{id:int}", (HttpContext ctx, int id) => data.Lock(() =>
{
    if (data.Devices.FirstOrDefault(d => d.Id == id && d.User == Me(ctx).User && !d.Revoked) is not { } d)
        return Data.Fail(404, "not_found", "No such device.");
    d.Revoked = true;
    return Results.Json(new JsonObject { ["ok"] = true });
}));

// ---- sync ----

app.MapGet("/api/v1/sync/changes", (HttpContext ctx, long? cursor) => data.Lock(() =>
{
    var u = Me(ctx).User;
    var after = cursor ?? 0;
    var items = u.Docs.Values.Select(d => (d.Change, Kind: "docs", Node: (JsonNode)d.ToJson()))
        .Concat(u.Folders.Values.Select(f => (f.Change, Kind: "folders", Node: (JsonNode)f.ToJson())))
        .Concat(u.Gone.Select(g => (g.Change, Kind: "gone", Node: (JsonNode)JsonValue.Create(g.Uid)!)))
        .Where(x => x.Change > after).OrderBy(x => x.Change).ToList();
    var page = items.Take(100).ToList();
    JsonArray Of(string kind) => new(page.Where(x => x.Kind == kind).Select(x => x.Node).ToArray());
    return Results.Json(new JsonObject
    {
        ["docs"] = Of("docs"), ["folders"] = Of("folders"), ["gone"] = Of("gone"),
        ["cursor"] = page.Count > 0 ? page[^1].Change : after, ["more"] = items.Count > page.Count,
    });
}));
app.MapMethods("/api/v1/docs/{uid}/meta", ["PATCH"], async (HttpContext ctx, string uid) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        var u = Me(ctx).User;
        if (!u.Docs.TryGetValue(uid, out var d)) return Data.Fail(404, "not_found", "No such document.");
        if (Data.Land(d.Fields, d.Clocks, b, f => f + "_clock")) { d.Change = ++u.Change; d.Updated = DateTime.UtcNow; }
        return Results.Json(d.ToJson());
    });
});
app.MapMethods("/api/v1/folders/{uid}", ["PATCH"], async (HttpContext ctx, string uid) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        var u = Me(ctx).User;
        if (!u.Folders.TryGetValue(uid, out var f)) u.Folders[uid] = f = new Folder(uid);
        if (Data.Land(f.Fields, f.Clocks, b, n => n == "sort_key" ? "sort_clock" : n + "_clock")) f.Change = ++u.Change;
        return Results.Json(f.ToJson());
    });
});
app.MapDelete("/api/v1/docs/{uid}", (HttpContext ctx, string uid, string? forever) => data.Lock(() =>
{
    var u = Me(ctx).User;
    if (forever != "1") return Data.Fail(400, "bad_request", "Only forever deletes are supported.");
    if (!u.Docs.Remove(uid)) return Data.Fail(404, "not_found", "No such document.");
    u.Gone.Add((uid, ++u.Change));
    return Results.Json(new JsonObject { ["ok"] = true });
}));

// ---- documents ----

app.MapGet("/api/v1/docs/{uid}", (HttpContext ctx, string uid) => data.Lock(() =>
{
    var me = Me(ctx);
    if (!me.User.Docs.TryGetValue(uid, out var d)) return Data.Fail(404, "not_found", "No such document.");
    return Results.Json(new JsonObject
    {
        ["uid"] = uid, ["title"] = d.Title, ["words"] = d.Words, ["state"] = d.State, ["y_seq"] = d.YSeq,
        ["here"] = d.Here(me),
    });
}));
app.MapPut("/api/v1/docs/{uid}", async (HttpContext ctx, string uid) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        var me = Me(ctx);
        var u = me.User;
        if (u.Gone.Any(g => g.Uid == uid)) return Data.Fail(404, "not_found", "The document was deleted.");
        if (b["state"]?.GetValue<string>() is not { } state) return Data.Fail(400, "bad_request", "state is required.");
        if (!u.Docs.TryGetValue(uid, out var d)) u.Docs[uid] = d = new Doc(uid);
        var words = (int)(b["words"]?.GetValue<double>() ?? 0);
        // Habits count the words a write adds.
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        u.Habits[day] = u.Habits.GetValueOrDefault(day) + Math.Max(0, words - d.Words);
        d.State = state;
        d.Title = b["title"]?.GetValue<string>() ?? "";
        d.Words = words;
        d.Lang = b["lang"]?.GetValue<string>();
        d.YSeq++;
        d.Updated = DateTime.UtcNow;
        d.Change = ++u.Change;
        return Results.Json(new JsonObject { ["y_seq"] = d.YSeq, ["here"] = d.Here(me) });
    });
});
app.MapPost("/api/v1/docs/{uid}/versions", async (HttpContext ctx, string uid) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        if (!Me(ctx).User.Docs.TryGetValue(uid, out var d)) return Data.Fail(404, "not_found", "No such document.");
        var v = new JsonObject
        {
            ["id"] = ++data.Versions, ["title"] = b["title"]?.GetValue<string>() ?? d.Title,
            ["words"] = b["words"]?.GetValue<double>() ?? d.Words, ["created_at"] = Data.Time(DateTime.UtcNow),
            ["state"] = b["state"]?.GetValue<string>() ?? d.State,
        };
        d.Versions.Add(v);
        return Results.Json(new JsonObject { ["id"] = v["id"]!.GetValue<int>(), ["created_at"] = v["created_at"]!.GetValue<string>() });
    });
});
app.MapGet("/api/v1/docs/{uid}/versions", (HttpContext ctx, string uid) => data.Lock(() =>
    Me(ctx).User.Docs.TryGetValue(uid, out var d)
        ? Results.Json(new JsonObject
        {
            ["versions"] = new JsonArray(d.Versions.AsEnumerable().Reverse().Select(v => (JsonNode)new JsonObject
                { ["id"] = v["id"]!.DeepClone(), ["title"] = v["title"]!.DeepClone(), ["words"] = v["words"]!.DeepClone(), ["created_at"] = v["created_at"]!.DeepClone() }).ToArray()),
        })
        : Data.Fail(404, "not_found", "No such document.")));
app.MapGet("/api/v1/docs/{uid}/versions/{id:int}", (HttpContext ctx, string uid, int id) => data.Lock(() =>
    Me(ctx).User.Docs.TryGetValue(uid, out var d) && d.Versions.FirstOrDefault(v => v["id"]!.GetValue<int>() == id) is { } v
        ? Results.Json(new JsonObject { ["state"] = v["state"]?.DeepClone(), ["title"] = v["title"]!.DeepClone() })
        : Data.Fail(404, "not_found", "No such version.")));

// ---- the account ----

app.MapGet("/api/v1/me/prefs", (HttpContext ctx) => data.Lock(() => Results.Json(new JsonObject { ["prefs"] = Me(ctx).User.Prefs.DeepClone() })));
app.MapMethods("/api/v1/me/prefs", ["PATCH"], async (HttpContext ctx) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        var prefs = Me(ctx).User.Prefs;
        foreach (var (key, value) in b) prefs[key] = value?.DeepClone();
        return Results.Json(new JsonObject { ["prefs"] = prefs.DeepClone() });
    });
});
app.MapGet("/api/v1/me/usage", (HttpContext ctx) => data.Lock(() => Results.Json(new JsonObject
{
    ["quota"] = Me(ctx).User.Quota(), ["plan"] = new JsonObject { ["name"] = "Free" },
    ["starters"] = new JsonObject { ["locked"] = new JsonArray(data.ProStarters.Select(s => (JsonNode)s).ToArray()) },
})));
app.MapPost("/api/v1/pencil", async (HttpContext ctx) =>
{
    var b = await Body(ctx.Request);
    return data.Lock(() =>
    {
        var u = Me(ctx).User;
        if (u.PencilUsed >= User.Limit) return Data.Fail(402, "quota_exceeded", "The free plan's Pencil calls are used up.");
        var text = b["text"]?.GetValue<string>() ?? "";
        string? reply = (b["kind"]?.GetValue<string>()) switch
        {
            "review" => Pencil.Review(text),
            "ask" => Pencil.Ask(b["question"]?.GetValue<string>() ?? "", text),
            "edit" => Pencil.Tidy(text),
            _ => null,
        };
        if (reply == null) return Data.Fail(400, "bad_kind", "kind is review, ask or edit.");
        u.PencilUsed++;
        return Results.Json(new JsonObject { ["reply"] = reply, ["quota"] = u.Quota() });
    });
});
app.MapGet("/api/v1/me/habits", (HttpContext ctx) => data.Lock(() => Results.Json(new JsonObject
{
    ["days"] = new JsonArray(Me(ctx).User.Habits.OrderBy(h => h.Key)
        .Select(h => (JsonNode)new JsonObject { ["date"] = h.Key, ["words"] = h.Value }).ToArray()),
})));
app.MapPost("/api/v1/me/feedback", async (HttpContext ctx) =>
{
    var b = await Body(ctx.Request);
    if (string.IsNullOrWhiteSpace(b["message"]?.GetValue<string>())) return Data.Fail(400, "empty_message", "Write a message first.");
    return data.Lock(() =>
    {
        b["at"] = Data.Time(DateTime.UtcNow);
        Me(ctx).User.Feedback.Add(b);
        return Results.Json(new JsonObject { ["ok"] = true });
    });
});

app.Run();

/// <summary>Everything the server knows, behind one lock.</summary>
sealed class Data(string startersFile)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, User> _codes = new();
    public readonly List<Device> Devices = new();
    public int Versions;

    /// <summary>The starters that the unpaid plan leaves locked: the pro ones.</summary>
    public readonly string[] ProStarters = JsonNode.Parse(File.ReadAllText(startersFile))!["starters"]!.AsArray()
        .Where(s => s!["pro"]?.GetValue<bool>() == true).Select(s => s!["slug"]!.GetValue<string>()).ToArray();

    public T Lock<T>(Func<T> work) { lock (_gate) return work(); }

    public static IResult Fail(int status, string code, string message) => Results.Json(new JsonObject
        { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    public static string Time(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>Finds or makes the user and hands out a one-shot code for them.</summary>
    public string Code(string name, string email) => Lock(() =>
    {
        if (!_byEmail.TryGetValue(email, out var u))
            _byEmail[email] = u = new User(_byEmail.Count + 1, name.Length > 0 ? name : email.Split('@')[0], email);
        var code = Random(16);
        _codes[code] = u;
        return code;
    });

    /// <summary>Trades a code for a new device and its token; a code works once.</summary>
    public Device? Exchange(string code, string name, string platform) => Lock(() =>
    {
        if (!_codes.Remove(code, out var u)) return null;
        var d = new Device(Devices.Count + 1, u, name, platform, Random(32));
        Devices.Add(d);
        return d;
    });

    public Device? ByToken(string token) => Lock(() =>
    {
        var d = Devices.FirstOrDefault(x => x.Token == token && !x.Revoked);
        if (d != null) d.LastSeen = DateTime.UtcNow;
        return d;
    });

    /// <summary>Each field sent lands only with a clock above the stored one (last writer wins).
    /// True when one landed.</summary>
    public static bool Land(Dictionary<string, JsonNode?> fields, Dictionary<string, long> clocks, JsonObject body, Func<string, string> clockOf)
    {
        var clock = body["clock"] is JsonValue c && c.TryGetValue<double>(out var n) ? (long)n : 0;
        var landed = false;
        foreach (var (field, value) in body)
        {
            if (!fields.ContainsKey(field) || clock <= clocks.GetValueOrDefault(clockOf(field))) continue;
            fields[field] = value?.DeepClone();
            clocks[clockOf(field)] = clock;
            landed = true;
        }
        return landed;
    }

    public static string Form(string state, string? error) => $$"""
        <!doctype html><meta charset="utf-8"><title>Sign in</title>
        <style>body{font:15px system-ui;max-width:360px;margin:60px auto}label{display:block;margin:12px 0 4px}input{width:100%;padding:6px}button{margin-top:16px;padding:6px 14px}.e{color:#c42b1c}</style>
        <h1>Sign in</h1>
        {{(error == null ? "" : "<p class=\"e\">" + WebUtility.HtmlEncode(error) + "</p>")}}
        <form method="post" action="/app/auth">
        <input type="hidden" name="state" value="{{WebUtility.HtmlEncode(state)}}">
        <label for="name">Name</label><input id="name" name="name" autocomplete="name">
        <label for="email">Email</label><input id="email" name="email" type="email" required autocomplete="email">
        <button type="submit">Continue</button>
        </form>
        """;
}

sealed class User(int id, string name, string email)
{
    /// <summary>Pencil calls the unpaid plan allows.</summary>
    public const int Limit = 20;
    public int Id => id;
    public string Name => name;
    public string Email => email;
    /// <summary>The last change number handed out; every change to a doc or folder takes the next.</summary>
    public long Change;
    public readonly Dictionary<string, Doc> Docs = new();
    public readonly Dictionary<string, Folder> Folders = new();
    public readonly List<(string Uid, long Change)> Gone = new();
    public readonly JsonObject Prefs = new();
    public readonly Dictionary<string, int> Habits = new();
    public readonly List<JsonObject> Feedback = new();
    public int PencilUsed;

    public JsonObject Quota() => new() { ["limit"] = Limit, ["used"] = PencilUsed, ["unlimited"] = false };
}

sealed class Device(int id, User user, string name, string platform, string token)
{
    public int Id => id;
    public User User => user;
    public string Name => name;
    public string Platform => platform;
    public string Token => token;
    public DateTime LastSeen = DateTime.UtcNow;
    public bool Revoked;
}

sealed class Doc(string uid)
{
    public string Title = "";
    public int Words, YSeq;
    public string? State, Lang;
    public DateTime Created = DateTime.UtcNow, Updated = DateTime.UtcNow;
    public long Change;
    public readonly Dictionary<string, JsonNode?> Fields = new()
        { ["pinned"] = false, ["pin_rank"] = 0, ["archived"] = false, ["folder"] = null, ["folder_rank"] = 0, ["deleted"] = false };
    public readonly Dictionary<string, long> Clocks = new();
    public readonly List<JsonObject> Versions = new();
    private readonly Dictionary<Device, DateTime> _seen = new();

    /// <summary>Notes this device here, and answers the platforms of the others seen in the last
    /// minute.</summary>
    public JsonArray Here(Device me)
    {
        _seen[me] = DateTime.UtcNow;
        return new(_seen.Where(s => s.Key != me && s.Value > DateTime.UtcNow.AddMinutes(-1))
            .Select(s => s.Key.Platform).Distinct().Select(p => (JsonNode)p).ToArray());
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["uid"] = uid, ["title"] = Title, ["words"] = Words, ["y_seq"] = YSeq,
            ["created_at"] = Data.Time(Created), ["updated_at"] = Data.Time(Updated),
        };
        foreach (var (field, value) in Fields)
        {
            o[field] = value?.DeepClone();
            o[field + "_clock"] = Clocks.GetValueOrDefault(field + "_clock");
        }
        return o;
    }
}

sealed class Folder(string uid)
{
    public long Change;
    public readonly Dictionary<string, JsonNode?> Fields = new() { ["name"] = "", ["sort_key"] = 0, ["deleted"] = false };
    public readonly Dictionary<string, long> Clocks = new();

    public JsonObject ToJson() => new()
    {
        ["uid"] = uid, ["name"] = Fields["name"]?.DeepClone(), ["name_clock"] = Clocks.GetValueOrDefault("name_clock"),
        ["sort_key"] = Fields["sort_key"]?.DeepClone(), ["sort_clock"] = Clocks.GetValueOrDefault("sort_clock"),
        ["deleted"] = Fields["deleted"]?.DeepClone(), ["deleted_clock"] = Clocks.GetValueOrDefault("deleted_clock"),
    };
}

/// <summary>No writing model can be had here, so replies are computed plainly from the text.</summary>
static class Pencil
{
    private static readonly Regex Word = new(@"\p{IsCJKUnifiedIdeographs}|[\p{L}\p{N}-[\p{IsCJKUnifiedIdeographs}]]+");

    private static string[] Sentences(string text) =>
        Regex.Split(text, @"(?<=[.!?。！？])\s*|\n+").Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

    public static string Review(string text)
    {
        var sentences = Sentences(text);
        if (sentences.Length == 0) return "There is nothing to review yet.";
        var longest = sentences.MaxBy(s => Word.Count(s))!;
        var repeated = Word.Matches(text).Select(m => m.Value.ToLowerInvariant()).Where(w => w.Length > 2)
            .GroupBy(w => w).Where(g => g.Count() > 1).OrderByDescending(g => g.Count()).Take(5)
            .Select(g => $"“{g.Key}” ×{g.Count()}").ToList();
        return $"Longest sentence ({Word.Count(longest)} words): “{longest}”\n"
            + (repeated.Count > 0 ? "Repeated words: " + string.Join(", ", repeated) : "No word is repeated often.");
    }

    public static string Ask(string question, string text)
    {
        var paragraphs = text.Split('\n').Count(l => l.Trim().Length > 0);
        return $"You asked: “{question.Trim()}”. Your draft has {Word.Count(text)} words in {Sentences(text).Length} sentences and {paragraphs} paragraphs.";
    }

    /// <summary>Trailing spaces and doubled spaces go, and blank lines come one at a time.</summary>
    public static string Tidy(string text) => Regex.Replace(
        string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => Regex.Replace(l.TrimEnd(), @"(?<=\S) {2,}", " "))),
        @"\n{3,}", "\n\n").Trim();
}
