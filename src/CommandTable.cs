/*
 * Loads the command set from Assets/i18n/commands.json under the app's base directory once, in the
 * static constructor. Each command is added to Commands and indexed in ById, and only then are the
 * surface lists built by List, which needs ById filled to drop ids whose locale list excludes
 * L10n.Locale. Get looks commands up by id, and Icons maps command ids to glyph strings without
 * reference to the file.
 */
using System.Text.Json;

namespace AIWritingPal;

/// <summary>
/// The command set, read from commands.json: every command, and the surfaces
/// (menus, title bar, share, palette, keys, context menu) that list them.
/// </summary>
public static class CommandTable
{
    public static readonly List<Cmd> Commands = new();
    public static readonly Surfaces Surfaces = new();

    /// <summary>
    /// Id index used by Get and by List's locale check; it is filled before any surface list is
    /// built.
    /// </summary>
    private static readonly Dictionary<string, Cmd> ById = new();

    /// <summary>
    /// One icon per command id, a Segoe Fluent Icons glyph. Kept out of
    /// commands.json.
    /// </summary>
    public static readonly Dictionary<string, string> Icons = new()
    {
        ["pencil.ask"]   = "\uE8BD",
        ["pencil.review"] = "\uE8FD",
        ["pencil.edit"]  = "\uE70F", // Edit
        ["write.session"] = "\uE823",
        ["write.rest"]   = "\uE708",
        ["read.aloud"]   = "\uE767", // Volume
        ["read.reader"]  = "\uE736",
        ["read.outline"] = "\uE8FD",
        ["write.grid"]   = "\uE80A",
        ["write.proof"]  = "\uE73E", // CheckMark
        ["write.habits"]  = "\uE787",
        ["doc.new"]      = "\uE710", // Add
        ["doc.search"]   = "\uE721", // Search
        ["doc.rename"]   = "\uE8AC", // Rename
        ["doc.pin"]      = "\uE718", // Pin
        ["doc.archive"]  = "\uE7B8",
        ["doc.folder"]   = "\uE8B7", // Folder
        ["folder.new"]    = "\uE8F4",
        ["doc.history"]  = "\uE81C", // History
        ["doc.save_version"] = "\uE74E", // Save
        ["doc.tidy"]     = "\uE8E4",
        ["doc.duplicate"] = "\uE8C8", // Copy
        ["doc.trash"]    = "\uE74D", // Delete
        ["share.copy_md"]  = "\uE8C8", // Copy
        ["share.copy_rich"] = "\uE8C8", // Copy
        ["share.copy_wechat"] = "\uE8C8", // Copy
        ["share.md"]  = "\uE896", // Download
        ["share.docx"] = "\uE896", // Download
        ["share.html"] = "\uE896", // Download
        ["share.print"] = "\uE749", // Print
        ["view.focus"]   = "\uE740", // FullScreen
        ["view.sidebar"] = "\uE8A0",
        ["view.keys"]    = "\uE765",
        ["help.feedback"] = "\uE715",
        ["help.whats_new"] = "\uE7C3",
        ["go.drafts"]    = "\uE8A5", // Document
        ["go.templates"] = "\uE8F1",
        ["go.settings"]  = "\uE713", // Settings
    };

    static CommandTable()
    {
        // Any exception, such as a missing file, malformed JSON, or a commands or surfaces
        // property that GetProperty cannot find, goes to the catch. Commands, ById and Surfaces
        // then keep whatever was added before it.
        try
        {
            // Every value is copied out as a string inside this block, because JsonElement values
            // stop being usable once the document is disposed.
            using var json = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", "commands.json")));
            foreach (var n in json.RootElement.GetProperty("commands").EnumerateArray())
            {
                // A command lacking id or label gets empty strings. Locales stays null unless
                // locales is an array, and null means the command is listed in every locale.
                var c = new Cmd
                {
                    Id = Json.Str(n, "id") ?? "",
                    Label = Json.Str(n, "label") ?? "",
                    Alt = Json.Str(n, "alt"),
                    Keys = Json.Str(n, "keys"),
                    KeysText = Json.Str(n, "keysText"),
                    Hint = Json.Flag(n, "hint"),
                    Locales = Json.Obj(n, "locales") is { ValueKind: JsonValueKind.Array } l
                        ? l.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : null,
                };
                Commands.Add(c);
                // A repeated id overwrites the earlier entry here, so Get and List see the last
                // one, while Commands keeps both.
                ById[c.Id] = c;
            }

            var s = json.RootElement.GetProperty("surfaces");
            // The six menu lists are assigned only when menubar is present; otherwise those
            // Surfaces members keep their initial values.
            if (Json.Obj(s, "menubar") is { } m)
            {
                Surfaces.File = List(m, "file");
                Surfaces.Format = List(m, "format");
                Surfaces.Pencil = List(m, "pencil");
                Surfaces.Write = List(m, "write");
                Surfaces.View = List(m, "view");
                Surfaces.Help = List(m, "help");
            }
            Surfaces.Title = List(s, "title");
            Surfaces.Share = List(s, "share");
            Surfaces.More = List(s, "more");
            Surfaces.Palette = List(s, "palette");
            Surfaces.Keys = List(s, "keys");
            Surfaces.Context = List(s, "context");
        }
        catch (Exception e)
        {
            Timing.Log("commands.json is missing: " + e.Message);
        }
    }

    /// <summary>
    /// Returns null for an unknown id, and for every id when loading failed before the commands
    /// were read.
    /// </summary>
    public static Cmd? Get(string id) => ById.GetValueOrDefault(id);

    /// <summary>
    /// A surface's command ids: those with no locale list, or one naming this
    /// locale. Dashes are the separators -- never doubled, never at the start
    /// or end.
    /// </summary>
    internal static string[] List(JsonElement e, string name)
    {
        var ids = new List<string>();
        if (Json.Obj(e, name) is not { } list) return Array.Empty<string>();

        // An id not found in ById has no locale list, so it is kept.
        foreach (var id in list.EnumerateArray().Select(x => x.GetString() ?? ""))
        {
            // A dash is kept only after a non-dash id, so leading and doubled dashes vanish.
            // Because skipped commands are never added, ["a","-","x","-","b"] with x excluded for
            // this locale becomes ["a","-","b"].
            if (id == "-")
            {
                if (ids.Count > 0 && ids[^1] != "-") ids.Add(id);
            }
            else if (ById.GetValueOrDefault(id)?.Locales is not { } only ||
                     only.Contains(L10n.Locale))
                ids.Add(id);
        }

        // The loop cannot know a dash is last, so a trailing one is trimmed here: ["a","-"]
        // becomes ["a"].
        if (ids.Count > 0 && ids[^1] == "-") ids.RemoveAt(ids.Count - 1);
        return ids.ToArray();
    }
}
