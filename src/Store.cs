/*
 * Keeps notes, folders and their sync bookkeeping in one SQLite file, with every statement going
 * through Query (or Exec for schema scripts), which logs failures instead of throwing. Local edits
 * land in docs and append to the pending, meta_outbox and folder_outbox ledgers, stamped with
 * per-field clocks. Remote data merges back through ApplyRemote, ApplyRemoteFolder and ApplyGone,
 * where a value wins only if its clock is strictly higher. The *Sent and PendingAck methods delete
 * only the ledger rows the server has acknowledged. Migrate must run before any other call, and
 * the constructor runs it on open.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace AIWritingPal;

/// <summary>
/// Local SQLite store for notes: one row per doc with its encoded Yjs state inline, FTS5 for
/// find-in-notes, and the ledger tables the sync worker drains. Migrations are additive and
/// keyed on `PRAGMA user_version`.
/// </summary>
public sealed class Store : IDisposable
{
    /// <summary>
    /// One connection opened in the constructor and used by every statement; Dispose closes it, and
    /// with pooling off that also releases the file.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Row reads these by position (uid at 0 through folder_key at 12), so the order here must
    /// match Row's indexes.
    /// </summary>
    private const string Cols = "uid, title, excerpt, words, lang, starred, created_at, updated_at, deleted_at, pin_key, archived, folder, folder_key";
    /// <summary>
    /// Same columns and order as Cols, prefixed with the docs alias for the join with docs_fts in
    /// Search.
    /// </summary>
    private const string ColsD = "d.uid, d.title, d.excerpt, d.words, d.lang, d.starred, d.created_at, d.updated_at, d.deleted_at, d.pin_key, d.archived, d.folder, d.folder_key";
    /// <summary>
    /// Cols has 13 columns (0–12), so the plain column both Search queries append after them is
    /// read at index 13.
    /// </summary>
    private const int PlainCol = 13;
    /// <summary>
    /// Compared with the kv "fields" entry in CatchUpNewFields; raising it makes existing stores
    /// reset their sync cursor once.
    /// </summary>
    public const int SyncFields = 2;

    public string FilePath { get; }

    /// <summary>
    /// Creates the parent folder if it is missing, opens the file, and migrates before returning,
    /// so every other method can rely on the current schema.
    /// </summary>
    public Store(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        FilePath = file;
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        _db.Open();
        // WAL is what creates the -wal and -shm side files that Usage counts.
        Exec("PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;");
        Migrate();
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Each block checks the version read once at the start. A fresh file at 0 runs blocks 1
    /// through 4 in order, while a file at 2 runs only 3 and 4. Each script ends by writing its own
    /// user_version, so a later open skips the steps already applied.
    /// </summary>
    private void Migrate()
    {
        int version = 0;
        // user_version is 0 on a new database, so version keeps its default in that case.
        Query("PRAGMA user_version", null, r => version = r.GetInt32(0));
        if (version < 1)
        {
            // docs_fts is an external-content FTS5 table over docs keyed by rowid, so the triggers
            // must keep it in step. The 'delete' command needs the old title and plain values,
            // which is why the update trigger deletes the old entry before inserting the new one.
            Exec("""
            CREATE TABLE IF NOT EXISTS docs (
              uid TEXT PRIMARY KEY,
              title TEXT NOT NULL DEFAULT '',
              content_json TEXT,
              plain TEXT NOT NULL DEFAULT '',
              excerpt TEXT NOT NULL DEFAULT '',
              words INTEGER NOT NULL DEFAULT 0,
              lang TEXT,
              starred INTEGER NOT NULL DEFAULT 0,
              created_at REAL NOT NULL,
              updated_at REAL NOT NULL,
              deleted_at REAL
            );
            CREATE INDEX IF NOT EXISTS idx_docs_list ON docs(deleted_at, updated_at);
            CREATE VIRTUAL TABLE IF NOT EXISTS docs_fts USING fts5(title, plain, content='docs', content_rowid='rowid', tokenize='trigram');
            CREATE TRIGGER IF NOT EXISTS docs_ai AFTER INSERT ON docs BEGIN
              INSERT INTO docs_fts(rowid, title, plain) VALUES (new.rowid, new.title, new.plain);
            END;
            CREATE TRIGGER IF NOT EXISTS docs_ad AFTER DELETE ON docs BEGIN
              INSERT INTO docs_fts(docs_fts, rowid, title, plain) VALUES ('delete', old.rowid, old.title, old.plain);
            END;
            CREATE TRIGGER IF NOT EXISTS docs_au AFTER UPDATE OF title, plain ON docs BEGIN
              INSERT INTO docs_fts(docs_fts, rowid, title, plain) VALUES ('delete', old.rowid, old.title, old.plain);
              INSERT INTO docs_fts(rowid, title, plain) VALUES (new.rowid, new.title, new.plain);
            END;
            PRAGMA user_version = 1;
            """);
        }
        // The ALTER statements only add columns with defaults, so existing rows start with zero
        // clocks and sequences, and y_state is NULL.
        if (version < 2)
        {
            // Sync state: y_state is the Yjs blob; pending/meta_outbox/kv are the ledger the sync worker
            // drains; the *_clock columns make remote playback monotone.
            Exec("""
            ALTER TABLE docs ADD COLUMN y_state BLOB;
            ALTER TABLE docs ADD COLUMN y_seq INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN snap_seq INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN remote_seq INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN on_server INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN pinned_clock INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN deleted_clock INTEGER NOT NULL DEFAULT 0;
            CREATE TABLE IF NOT EXISTS pending (
              uid TEXT NOT NULL, client TEXT NOT NULL, cs INTEGER NOT NULL, data BLOB NOT NULL,
              PRIMARY KEY (uid, client, cs)
            );
            CREATE TABLE IF NOT EXISTS meta_outbox (
              uid TEXT NOT NULL, field TEXT NOT NULL, value INTEGER NOT NULL, clock INTEGER NOT NULL,
              PRIMARY KEY (uid, field)
            );
            CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            PRAGMA user_version = 2;
            """);
        }
        // With uid and client as the primary key, BaseSet's INSERT OR REPLACE keeps one base per
        // doc and client.
        if (version < 3)
        {
            // Offline merge bases, one per doc and client.
            Exec("""
            CREATE TABLE IF NOT EXISTS bases (
              uid TEXT NOT NULL, client TEXT NOT NULL, data BLOB NOT NULL, seq INTEGER NOT NULL,
              earlier TEXT NOT NULL DEFAULT '',
              PRIMARY KEY (uid, client)
            );
            PRAGMA user_version = 3;
            """);
        }
        // Example: pinned_clock 7, pin_rank_clock 9 and pin_rank 3 give pin_key 3. A later pin
        // stamped at clock 10 makes pin_key 10. folder_key follows the same rule with folder_clock
        // and folder_rank.
        if (version < 4)
        {
            // Pin order, archive and folders. pin_key and folder_key take whichever of the rank and
            // the plain clock was set last.
            Exec("""
            ALTER TABLE docs ADD COLUMN pin_rank INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN pin_rank_clock INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN pin_key INTEGER GENERATED ALWAYS AS
              (CASE WHEN pin_rank_clock > pinned_clock THEN pin_rank ELSE pinned_clock END) VIRTUAL;
            ALTER TABLE docs ADD COLUMN archived INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN archived_clock INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN folder TEXT;
            ALTER TABLE docs ADD COLUMN folder_clock INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN folder_rank INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN folder_rank_clock INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE docs ADD COLUMN folder_key INTEGER GENERATED ALWAYS AS
              (CASE WHEN folder_rank_clock > folder_clock THEN folder_rank ELSE folder_clock END) VIRTUAL;
            ALTER TABLE meta_outbox ADD COLUMN text TEXT;
            CREATE TABLE IF NOT EXISTS folders (
              uid TEXT PRIMARY KEY, name TEXT NOT NULL DEFAULT '', name_clock INTEGER NOT NULL DEFAULT 0,
              sort_key INTEGER NOT NULL DEFAULT 0, sort_clock INTEGER NOT NULL DEFAULT 0,
              deleted INTEGER NOT NULL DEFAULT 0, deleted_clock INTEGER NOT NULL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS folder_outbox (
              uid TEXT NOT NULL, field TEXT NOT NULL, value INTEGER NOT NULL DEFAULT 0, text TEXT, clock INTEGER NOT NULL,
              PRIMARY KEY (uid, field)
            );
            PRAGMA user_version = 4;
            """);
        }
    }

    /// <summary>Reads one row selected with <see cref="Cols"/>.</summary>
    private static DocRow Row(SqliteDataReader r) => new DocRow
    {
        Uid = r.GetString(0), Title = r.GetString(1), Excerpt = r.GetString(2),
        Words = (int)r.GetInt64(3), Lang = r.IsDBNull(4) ? null : r.GetString(4),
        Pinned = r.GetInt64(5) != 0, CreatedAt = r.GetDouble(6), UpdatedAt = r.GetDouble(7),
        DeletedAt = r.IsDBNull(8) ? null : r.GetDouble(8), PinKey = r.GetInt64(9),
        Archived = r.GetInt64(10) != 0, Folder = r.IsDBNull(11) || r.GetString(11).Length == 0 ? null : r.GetString(11),
        FolderKey = r.GetInt64(12),
    };

    /// <summary>Folders not in the trash, ordered by sort key.</summary>
    public List<FolderRow> Folders()
    {
        // Ties on sort_key fall back to uid, so the order is stable between calls.
        var list = new List<FolderRow>();
        Query(
            "SELECT uid, name, sort_key FROM folders WHERE deleted = 0 ORDER BY sort_key, uid",
            null, r => list.Add(new FolderRow { Uid = r.GetString(0), Name = r.GetString(1), SortKey = r.GetInt64(2) }));
        return list;
    }

    /// <summary>
    /// Unix seconds with millisecond resolution, the unit used by created_at, updated_at and
    /// deleted_at.
    /// </summary>
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// There is no deleted_at filter, so trashed docs are included here, newest edit first.
    /// </summary>
    public List<DocRow> List()
    {
        var rows = new List<DocRow>();
        Query(
            "SELECT " + Cols + " FROM docs ORDER BY updated_at DESC",
            null, r => rows.Add(Row(r)));
        return rows;
    }

    /// <summary>
    /// A query of three or more text elements goes through the FTS index. A shorter one, which the
    /// trigram tokenizer cannot match, falls back to a LIKE scan. Both paths skip trashed docs and
    /// stop at limit rows.
    /// </summary>
    public List<SearchHit> Search(string q, int limit = 20)
    {
        q = q.Trim();
        var hits = new List<SearchHit>();
        if (q.Length == 0) return hits;
        if (new System.Globalization.StringInfo(q).LengthInTextElements >= 3)
        {
            // trigram tokenizer needs 3+ text elements; quote the literal
            string expr = "\"" + q.Replace("\"", "\"\"") + "\"";
            // bm25 weights title matches five times plain matches. bm25 gives better matches lower
            // scores, so ascending order puts the best first.
            Query(
                "SELECT " + ColsD + ", d.plain FROM docs_fts JOIN docs d ON d.rowid = docs_fts.rowid\r\nWHERE docs_fts MATCH $a AND d.deleted_at IS NULL\r\nORDER BY bm25(docs_fts, 5.0, 1.0) LIMIT $b",
                new object[] { expr, limit },
                r => hits.Add(new SearchHit(Row(r), Snippet(q, r.GetString(PlainCol)))));
        }
        else
        {
            // The backslash is escaped first so the escapes added for % and _ are not doubled.
            // Example: 5% becomes %5\%%, which matches a literal "5%" anywhere in the text.
            string pat = "%" + q.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // The same pattern is passed twice so title and plain are each tested. Results come
            // newest first because LIKE gives no rank.
            Query(
                "SELECT " + Cols + ", plain FROM docs\r\nWHERE deleted_at IS NULL AND (title LIKE $a ESCAPE '\\' OR plain LIKE $b ESCAPE '\\')\r\nORDER BY updated_at DESC LIMIT $c",
                new object[] { pat, pat, limit },
                r => hits.Add(new SearchHit(Row(r), Snippet(q, r.GetString(PlainCol)))));
        }
        return hits;
    }

    /// <summary>A window around the match with STX/ETX out-of-band markers.</summary>
    public static string Snippet(string q, string text)
    {
        // The match ignores case and diacritics, so a query of "cafe" finds "Café". Returns an
        // empty string when there is no match.
        string flat = text.Replace('\n', ' ');
        int i = System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(flat, q, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace);
        if (i < 0) return "";
        int start = Math.Max(0, i - 24);
        // When the window starts mid-text, start moves past the first space before the match so
        // the snippet does not begin with a cut word. Example: i = 100 gives start 76, and a space
        // at 80 moves start to 81.
        if (start > 0) { int sp = flat.IndexOf(' ', start, i - start); if (sp >= 0) start = sp + 1; }
        int end = Math.Min(flat.Length, i + q.Length);
        int stop = Math.Min(flat.Length, end + 48);
        // Continuing the example with a 3-element query: the result is … + flat[81..100] + STX +
        // the match + ETX + flat[103..151], followed by … if the text runs past 151.
        return (start > 0 ? "…" : "") + flat[start..i] + "\u0002" + flat[i..end] + "\u0003" + flat[end..stop] + (stop < flat.Length ? "…" : "");
    }

    /// <summary>Live note count and the bytes the database file, its WAL and its shared-memory file
    /// take on disk.</summary>
    public (int, long) Usage()
    {
        // Only live docs are counted.
        int count = 0; long bytes = 0;
        Query("SELECT COUNT(*) FROM docs WHERE deleted_at IS NULL", null, r => count = (int)r.GetInt64(0));
        foreach (string suffix in new[] { "", "-wal", "-shm" })
        {
            // A missing side file adds nothing, and any error reading a size is ignored, so the
            // byte total can come out low but the call never fails.
            try { var f = new FileInfo(FilePath + suffix); if (f.Exists) bytes += f.Length; } catch { }
        }
        return (count, bytes);
    }

    /// <summary>
    /// An upsert. created_at is written only when the row is first inserted, because the update
    /// branch leaves it alone, while updated_at moves on every save. The return reads the stored
    /// row back through RowFor.
    /// </summary>
    public DocRow Save(string uid, string title, string json, string plain, int words, string lang)
    {
        double t = Now;
        Query(
            "INSERT INTO docs (uid, title, content_json, plain, excerpt, words, lang, created_at, updated_at)\r\nVALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i)\r\nON CONFLICT(uid) DO UPDATE SET title = excluded.title, content_json = excluded.content_json,\r\n  plain = excluded.plain, excerpt = excluded.excerpt, words = excluded.words, lang = excluded.lang,\r\n  updated_at = excluded.updated_at",
            new object[] { uid, title, json, plain, MakeExcerpt(plain), words, lang, t, t });
        return RowFor(uid)!;
    }

    // ---- sync state (ledger the worker drains; all reads are local) ----

    /// <summary>Store a new Yjs state. `updated_at` only moves when `touch` is set.</summary>
    public DocRow? SaveState(string uid, byte[] state, int ySeq, int snapSeq, string title,
        string plain, int words, string? lang, bool touch)
    {
        // One timestamp fills both created_at and updated_at on insert. On update, created_at is
        // kept and updated_at changes only when touch binds as 1.
        double t = Now;
        // y_seq takes the larger of the stored and given values, so an out-of-order save cannot
        // lower it. snap_seq is overwritten as given.
        Query(
            "INSERT INTO docs (uid, title, y_state, y_seq, snap_seq, plain, excerpt, words, lang, created_at, updated_at)\r\nVALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k)\r\nON CONFLICT(uid) DO UPDATE SET title = excluded.title, y_state = excluded.y_state,\r\n  y_seq = MAX(docs.y_seq, excluded.y_seq), snap_seq = excluded.snap_seq,\r\n  plain = excluded.plain, excerpt = excluded.excerpt, words = excluded.words, lang = excluded.lang,\r\n  updated_at = CASE WHEN $l THEN excluded.updated_at ELSE docs.updated_at END",
            new object?[] { uid, title, state, ySeq, snapSeq, plain, MakeExcerpt(plain), words, lang, t, t, touch });
        return RowFor(uid);
    }

    /// <summary>
    /// Splitting on both \n and \r with empty entries removed drops blank lines and joins the rest
    /// with single spaces. Example: "a\r\n\r\nb" becomes "a b". The cap counts text elements, so a
    /// 200-element text keeps its first 180 without splitting a combined character.
    /// </summary>
    public static string MakeExcerpt(string plain)
    {
        var lines = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        string flat = string.Join(' ', lines);
        var info = new System.Globalization.StringInfo(flat);
        return info.LengthInTextElements <= 180 ? flat : info.SubstringByTextElements(0, 180);
    }

    /// <summary>
    /// Returns null when no doc has this uid.
    /// </summary>
    public DocRow? RowFor(string uid)
    {
        DocRow? row = null;
        Query(
            "SELECT " + Cols + " FROM docs WHERE uid = $a", new object[] { uid },
            r => row = Row(r));
        return row;
    }

    /// <summary>
    /// The sync view of one doc: y_state is base64, json is the content_json column, and both are
    /// null when unset. Returns null for an unknown uid, while Blank supplies the same shape for a
    /// doc with no row.
    /// </summary>
    public JsonObject? Record(string uid)
    {
        JsonObject? rec = null;
        Query(
            "SELECT uid, title, y_state, y_seq, snap_seq, content_json, on_server, remote_seq FROM docs WHERE uid = $a",
            new object[] { uid },
            r => rec = new JsonObject
            {
                ["uid"] = r.GetString(0),
                ["title"] = r.GetString(1),
                ["y_state"] = r.IsDBNull(2) ? null : Convert.ToBase64String((byte[])r.GetValue(2)),
                ["y_seq"] = r.GetInt64(3),
                ["snap_seq"] = r.GetInt64(4),
                ["json"] = r.IsDBNull(5) ? null : r.GetString(5),
                ["on_server"] = r.GetInt64(6) != 0,
                ["remote_seq"] = r.GetInt64(7),
            });
        // The recovered flag comes from the kv entry RecoverAsNew writes and RecoveredDone
        // removes.
        if (rec is not null && Kv("recovered:" + uid) is not null) rec["recovered"] = true;
        return rec;
    }

    public static JsonObject Blank(string uid) => new JsonObject
    {
        ["uid"] = uid, ["title"] = "", ["y_state"] = null, ["y_seq"] = 0, ["snap_seq"] = 0,
        ["json"] = null, ["on_server"] = false, ["remote_seq"] = 0,
    };

    /// <summary>
    /// MetaOutbox only returns rows for docs with this flag set, so queued pin, archive and folder
    /// changes wait until this runs.
    /// </summary>
    public void SetOnServer(string uid) =>
        Query("UPDATE docs SET on_server = 1 WHERE uid = $a", new object[] { uid });

    // pending: local sync steps not yet acknowledged, keyed by client and sequence.

    public void PendingAdd(string uid, string client, int cs, byte[] data) =>
        Query("INSERT OR REPLACE INTO pending (uid, client, cs, data) VALUES ($a, $b, $c, $d)",
            new object[] { uid, client, cs, data });

    /// <summary>
    /// Removes every step for this client up to and including upTo. Example: with steps 3, 4 and 5
    /// stored, PendingAck(…, 4) leaves only step 5.
    /// </summary>
    public void PendingAck(string uid, string client, int upTo) =>
        Query("DELETE FROM pending WHERE uid = $a AND client = $b AND cs <= $c",
            new object[] { uid, client, upTo });

    /// <summary>
    /// Removes exactly one step, unlike PendingAck's range.
    /// </summary>
    public void PendingClear(string uid, string client, int cs) =>
        Query("DELETE FROM pending WHERE uid = $a AND client = $b AND cs = $c",
            new object[] { uid, client, cs });

    /// <summary>
    /// Steps are grouped by client and ascending sequence, with their data as base64.
    /// </summary>
    public JsonArray PendingList(string uid)
    {
        var list = new JsonArray();
        Query(
            "SELECT client, cs, data FROM pending WHERE uid = $a ORDER BY client, cs",
            new object[] { uid },
            r => list.Add(new JsonObject
            {
                ["client"] = r.GetString(0), ["cs"] = r.GetInt64(1),
                ["data"] = Convert.ToBase64String((byte[])r.GetValue(2))
            }));
        return list;
    }

    // Offline merge bases: one per doc and client. A null blob removes the row; `earlier` is
    // listed as `except`.

    public void BaseSet(string uid, string client, byte[]? data, int seq, string earlier)
    {
        // INSERT OR REPLACE on the (uid, client) key overwrites the previous base for that client.
        if (data is not null)
            Query("INSERT OR REPLACE INTO bases (uid, client, data, seq, earlier) VALUES ($a, $b, $c, $d, $e)",
                new object[] { uid, client, data, seq, earlier });
        else
            Query("DELETE FROM bases WHERE uid = $a AND client = $b", new object[] { uid, client });
    }

    /// <summary>
    /// Every entry carries offline = true, and the stored earlier column is returned under the
    /// except key.
    /// </summary>
    public JsonArray BaseList(string uid)
    {
        var list = new JsonArray();
        Query(
            "SELECT client, data, seq, earlier FROM bases WHERE uid = $a", new object[] { uid },
            r => list.Add(new JsonObject
            {
                ["client"] = r.GetString(0),
                ["data"] = Convert.ToBase64String((byte[])r.GetValue(1)),
                ["seq"] = r.GetInt64(2), ["except"] = r.GetString(3), ["offline"] = true,
            }));
        return list;
    }

    /// <summary>Moves the doc to a fresh uid and resets its sync state so NeedingSync picks it up;
    /// the old uid's ledger rows are dropped.</summary>
    public string RecoverAsNew(string uid, string title)
    {
        // The fresh uid comes from NewUid. Only the docs row moves: its pending, bases and
        // meta_outbox rows under the old uid are deleted, not carried over.
        string fresh = NewUid();
        // Clearing deleted_at makes the copy live again. on_server = 0 then puts it in
        // NeedingSync's result. Because title changes, docs_au reindexes the row under its
        // unchanged rowid.
        Query(
            "UPDATE docs SET uid = $a, title = $b, on_server = 0, y_seq = 0, snap_seq = 0, remote_seq = 0, deleted_at = NULL WHERE uid = $c",
            new object[] { fresh, title, uid });
        foreach (string t in new[] { "pending", "bases", "meta_outbox" })
            Query("DELETE FROM " + t + " WHERE uid = $a", new object[] { uid });
        SetKv("recovered:" + fresh, title); // kept until RecoveredDone
        return fresh;
    }

    public void RecoveredDone(string uid) => Query("DELETE FROM kv WHERE key = $a", new object[] { "recovered:" + uid });

    /// <summary>
    /// Counts docs with at least one unacknowledged step, not the steps themselves.
    /// </summary>
    public int PendingCount()
    {
        int n = 0;
        Query("SELECT COUNT(DISTINCT uid) FROM pending", null, r => n = (int)r.GetInt64(0));
        return n;
    }

    /// <summary>
    /// A live doc needs sync when the server has never seen it, the server is ahead (remote_seq
    /// &gt; y_seq), it has no local state, its snapshot lags (snap_seq &lt; y_seq), or it still has
    /// pending steps. The newest edits come first.
    /// </summary>
    public List<string> NeedingSync()
    {
        var uids = new List<string>();
        Query(
            "SELECT uid FROM docs WHERE deleted_at IS NULL AND (on_server = 0 OR remote_seq > y_seq OR y_state IS NULL\r\n  OR snap_seq < y_seq OR uid IN (SELECT uid FROM pending)) ORDER BY updated_at DESC",
            null, r => uids.Add(r.GetString(0)));
        return uids;
    }

    // pin/archive/trash: a local action's clock is max(given, seen+1); a remote value lands only
    // if its clock is higher.

    public void SetMeta(string uid, string field, bool value, long clock)
    {
        // Reads zeros when the uid has no row.
        var (pinC, rankC, delC, arcC, _, _) = Clocks(uid);
        long c;
        switch (field)
        {
            // pins share their clock with the pin order
            case "pinned":
                // Example: pinC 4, rankC 6 and a given clock of 2 give c = 7, which is above both,
                // so pin_key switches to the pinned clock.
                c = Math.Max(clock, Math.Max(pinC, rankC) + 1);
                Query("UPDATE docs SET starred = $a, pinned_clock = $b WHERE uid = $c", new object[] { value, c, uid });
                break;
            case "archived":
                c = Math.Max(clock, arcC + 1);
                Query("UPDATE docs SET archived = $a, archived_clock = $b WHERE uid = $c", new object[] { value, c, uid });
                break;
            // Any field other than pinned or archived is treated as trash. true stamps deleted_at
            // with now, and false clears it to restore the doc.
            default:
                c = Math.Max(clock, delC + 1);
                Query(
                    "UPDATE docs SET deleted_at = $a, deleted_clock = $b WHERE uid = $c",
                    new object?[] { value ? Now : null, c, uid });
                break;
        }
        // Keyed by (uid, field), so only the latest value of each field waits to be sent, along
        // with the clock it was stamped with.
        Query(
            "INSERT OR REPLACE INTO meta_outbox (uid, field, value, clock) VALUES ($a, $b, $c, $d)",
            new object[] { uid, field, value, c });
    }

    /// <summary>Pin order. Its clock is kept above both the pin clock and the previous rank clock.</summary>
    public void SetRank(string uid, long rank, long clock)
    {
        var (pinC, rankC, _, _, _, _) = Clocks(uid);
        // Taking the max with pinC keeps a new rank above the latest pin, so pin_key switches to
        // the rank.
        long c = Math.Max(clock, Math.Max(pinC, rankC) + 1);
        Query("UPDATE docs SET pin_rank = $a, pin_rank_clock = $b WHERE uid = $c", new object[] { rank, c, uid });
        Query("INSERT OR REPLACE INTO meta_outbox (uid, field, value, clock) VALUES ($a, 'pin_rank', $b, $c)", new object[] { uid, rank, c });
    }

    /// <summary>
    /// Folder and folder rank share one clock base, like pin and pin rank, so folder_key follows
    /// the later of the two. The folder name goes in the outbox text column with value 0, and a
    /// null folder is queued as NULL text.
    /// </summary>
    public void SetFolder(string uid, string? folder, long clock)
    {
        var (_, _, _, _, folC, folRC) = Clocks(uid);
        long c = Math.Max(clock, Math.Max(folC, folRC) + 1);
        Query("UPDATE docs SET folder = $a, folder_clock = $b WHERE uid = $c", new object?[] { folder, c, uid });
        Query("INSERT OR REPLACE INTO meta_outbox (uid, field, value, text, clock) VALUES ($a, 'folder', 0, $b, $c)", new object?[] { uid, folder, c });
    }

    /// <summary>
    /// Example: folC 5, folRC 3 and a given clock of 0 give c = 6, so folder_key becomes this rank.
    /// </summary>
    public void SetFolderRank(string uid, long rank, long clock)
    {
        var (_, _, _, _, folC, folRC) = Clocks(uid);
        long c = Math.Max(clock, Math.Max(folC, folRC) + 1);
        Query("UPDATE docs SET folder_rank = $a, folder_rank_clock = $b WHERE uid = $c", new object[] { rank, c, uid });
        Query("INSERT OR REPLACE INTO meta_outbox (uid, field, value, clock) VALUES ($a, 'folder_rank', $b, $c)", new object[] { uid, rank, c });
    }

    /// <summary>
    /// Returns all zeros when the uid has no row, so the next local clock becomes max(given, 1).
    /// </summary>
    private (long pin, long rank, long del, long arc, long fol, long folRank) Clocks(string uid)
    {
        var clocks = (0L, 0L, 0L, 0L, 0L, 0L);
        Query("SELECT pinned_clock, pin_rank_clock, deleted_clock, archived_clock, folder_clock, folder_rank_clock FROM docs WHERE uid = $a",
              new object[] { uid }, r => clocks = (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5)));
        return clocks;
    }

    /// <summary>
    /// The join drops rows for docs not yet on the server, and rows whose doc no longer exists.
    /// </summary>
    public List<(string uid, string field, long value, string? text, long clock)> MetaOutbox()
    {
        var list = new List<(string, string, long, string?, long)>();
        Query(
            "SELECT o.uid, o.field, o.value, o.text, o.clock FROM meta_outbox o JOIN docs d ON d.uid = o.uid WHERE d.on_server = 1",
            null, r => list.Add((r.GetString(0), r.GetString(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetInt64(4))));
        return list;
    }

    // ---- folders ----

    public void WriteFolder(string uid, long clock, string? name = null, long? sortKey = null, bool? deleted = null)
    {
        // Name, order and trash state each have their own clock; one call can set any of them.
        Query("INSERT OR IGNORE INTO folders (uid) VALUES ($a)", new object[] { uid });
        // The INSERT OR IGNORE above guarantees a row exists, with a name of '' and zero clocks
        // for a new folder, so these reads and the UPDATEs below always find it.
        var (nameC, sortC, delC) = (0L, 0L, 0L);
        Query("SELECT name_clock, sort_clock, deleted_clock FROM folders WHERE uid = $a", new object[] { uid },
              r => { nameC = r.GetInt64(0); sortC = r.GetInt64(1); delC = r.GetInt64(2); });
        if (name is not null)
        {
            // Example: nameC 5 and a given clock of 3 give 6, which keeps the local change above
            // the last one seen.
            long c = Math.Max(clock, nameC + 1);
            Query("UPDATE folders SET name = $a, name_clock = $b WHERE uid = $c", new object[] { name, c, uid });
            Query("INSERT OR REPLACE INTO folder_outbox (uid, field, value, text, clock) VALUES ($a, 'name', 0, $b, $c)", new object[] { uid, name, c });
        }
        if (sortKey is { } sk)
        {
            long c = Math.Max(clock, sortC + 1);
            Query("UPDATE folders SET sort_key = $a, sort_clock = $b WHERE uid = $c", new object[] { sk, c, uid });
            Query("INSERT OR REPLACE INTO folder_outbox (uid, field, value, clock) VALUES ($a, 'sort_key', $b, $c)", new object[] { uid, sk, c });
        }
        // Stored as 1 or 0 both in the table and in the outbox value.
        if (deleted is bool del)
        {
            long c = Math.Max(clock, delC + 1);
            Query("UPDATE folders SET deleted = $a, deleted_clock = $b WHERE uid = $c", new object[] { del ? 1 : 0, c, uid });
            Query("INSERT OR REPLACE INTO folder_outbox (uid, field, value, clock) VALUES ($a, 'deleted', $b, $c)", new object[] { uid, del ? 1 : 0, c });
        }
    }

    /// <summary>Folder fields waiting to go up to the server.</summary>
    public List<(string uid, string field, long value, string? text, long clock)> FolderOutbox()
    {
        // Sorted by uid and field so the rows for one folder come together.
        var list = new List<(string, string, long, string?, long)>();
        Query("SELECT uid, field, value, text, clock FROM folder_outbox ORDER BY uid, field",
              null, r => list.Add((r.GetString(0), r.GetString(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetInt64(4))));
        return list;
    }

    /// <summary>
    /// Matching on clock leaves the row alone if the field was changed again after this value was
    /// sent, since that change replaced the row with a higher clock, so the newer value is still
    /// sent.
    /// </summary>
    public void FolderSent(string uid, string field, long clock) =>
        Query("DELETE FROM folder_outbox WHERE uid = $a AND field = $b AND clock = $c", new object[] { uid, field, clock });

    /// <summary>
    /// A payload without a uid is ignored. An unknown uid is inserted as given. For an existing
    /// folder, each field is taken only when its remote clock is strictly higher, so on a tie the
    /// local value stays, and every clock ends at the larger of the two.
    /// </summary>
    public void ApplyRemoteFolder(System.Text.Json.JsonElement f)
    {
        string? uid = Json.Str(f, "uid");
        if (uid is null) return;
        Query(
            "INSERT INTO folders (uid, name, name_clock, sort_key, sort_clock, deleted, deleted_clock) VALUES ($a, $b, $c, $d, $e, $f, $g)\r\nON CONFLICT(uid) DO UPDATE SET\r\n  name = CASE WHEN excluded.name_clock > folders.name_clock THEN excluded.name ELSE folders.name END,\r\n  name_clock = MAX(folders.name_clock, excluded.name_clock),\r\n  sort_key = CASE WHEN excluded.sort_clock > folders.sort_clock THEN excluded.sort_key ELSE folders.sort_key END,\r\n  sort_clock = MAX(folders.sort_clock, excluded.sort_clock),\r\n  deleted = CASE WHEN excluded.deleted_clock > folders.deleted_clock THEN excluded.deleted ELSE folders.deleted END,\r\n  deleted_clock = MAX(folders.deleted_clock, excluded.deleted_clock)",
            new object?[] { uid, Json.Str(f, "name") ?? "", Json.Long(f, "name_clock"), Json.Long(f, "sort_key"), Json.Long(f, "sort_clock"), Json.Flag(f, "deleted"), Json.Long(f, "deleted_clock") });
    }

    /// <summary>
    /// Like FolderSent, this keeps a row that was replaced by a later change.
    /// </summary>
    public void MetaSent(string uid, string field, long clock) =>
        Query("DELETE FROM meta_outbox WHERE uid = $a AND field = $b AND clock = $c",
            new object[] { uid, field, clock });

    /// <summary>
    /// Merges one remote doc and returns true only when it was trashed before the merge and is live
    /// after it, which means the remote side restored it.
    /// </summary>
    public bool ApplyRemote(System.Text.Json.JsonElement d)
    {
        string? uid = Json.Str(d, "uid");
        if (uid is null) return false;
        bool wasTrashed = false;
        Query("SELECT 1 FROM docs WHERE uid = $a AND deleted_at IS NOT NULL", new object[] { uid }, _ => wasTrashed = true);
        // A missing or unreadable updated_at falls back to now, and created_at falls back to that
        // value.
        double t = Date(Json.Str(d, "updated_at")) ?? Now, c = Date(Json.Str(d, "created_at")) ?? t;
        // The remote title wins when there is no local Yjs state or the server's sequence is past
        // the local y_seq. words is taken only when there is no local state. updated_at never
        // moves backward. Pin and trash follow the strictly-higher-clock rule, and a remote delete
        // stamps deleted_at with the remote updated_at.
        Query(
            "INSERT INTO docs (uid, title, words, created_at, updated_at, on_server, remote_seq, starred, pinned_clock, deleted_at, deleted_clock)\r\nVALUES ($a, $b, $c, $d, $e, 1, $f, $g, $h, $i, $j)\r\nON CONFLICT(uid) DO UPDATE SET on_server = 1, remote_seq = excluded.remote_seq,\r\n  title = CASE WHEN docs.y_state IS NULL OR excluded.remote_seq > docs.y_seq THEN excluded.title ELSE docs.title END,\r\n  words = CASE WHEN docs.y_state IS NULL THEN excluded.words ELSE docs.words END,\r\n  updated_at = MAX(docs.updated_at, excluded.updated_at),\r\n  starred = CASE WHEN excluded.pinned_clock > docs.pinned_clock THEN excluded.starred ELSE docs.starred END,\r\n  pinned_clock = MAX(docs.pinned_clock, excluded.pinned_clock),\r\n  deleted_at = CASE WHEN excluded.deleted_clock > docs.deleted_clock THEN excluded.deleted_at ELSE docs.deleted_at END,\r\n  deleted_clock = MAX(docs.deleted_clock, excluded.deleted_clock)",
            new object?[] { uid, Json.Str(d, "title") ?? "", Json.Int(d, "words"), c, t, Json.Int(d, "y_seq"), Json.Flag(d, "pinned"), Json.Long(d, "pinned_clock"), Json.Flag(d, "deleted") ? t : null, Json.Long(d, "deleted_clock") });
        // A separate statement so these clocked fields apply both to a row just inserted, which
        // got defaults for them, and to an existing one. $a, $c, $e and $g are each used twice,
        // once for the test and once for the max.
        Query(
            "UPDATE docs SET\r\n  pin_rank = CASE WHEN $a > pin_rank_clock THEN $b ELSE pin_rank END, pin_rank_clock = MAX(pin_rank_clock, $a),\r\n  archived = CASE WHEN $c > archived_clock THEN $d ELSE archived END, archived_clock = MAX(archived_clock, $c),\r\n  folder = CASE WHEN $e > folder_clock THEN $f ELSE folder END, folder_clock = MAX(folder_clock, $e),\r\n  folder_rank = CASE WHEN $g > folder_rank_clock THEN $h ELSE folder_rank END, folder_rank_clock = MAX(folder_rank_clock, $g)\r\nWHERE uid = $i",
            new object?[] { Json.Long(d, "pin_rank_clock"), Json.Long(d, "pin_rank"), Json.Long(d, "archived_clock"), Json.Flag(d, "archived"), Json.Long(d, "folder_clock"), Json.Str(d, "folder"), Json.Long(d, "folder_rank_clock"), Json.Long(d, "folder_rank"), uid });
        bool nowTrashed = false;
        Query("SELECT 1 FROM docs WHERE uid = $a AND deleted_at IS NOT NULL", new object[] { uid }, _ => nowTrashed = true);
        // Both checks read the same trash test before and after, so a doc that stays trashed or
        // stays live returns false.
        return wasTrashed && !nowTrashed;
    }

    /// <summary>Returns a local uid when the notebook is gone but we hold unpushed edits — caller
    /// forks and tells the open window to switch to the recovered copy.</summary>
    public string? ApplyGone(string uid, Func<string, string> recoveredTitle)
    {
        // If pending steps exist and the row is there, the doc is forked through RecoverAsNew and
        // the new uid is returned without deleting anything. Otherwise the row is deleted and null
        // is returned.
        bool hasPending = false;
        Query("SELECT 1 FROM pending WHERE uid = $a LIMIT 1", new object[] { uid }, _ => hasPending = true);
        if (hasPending)
        {
            var row = RowFor(uid);
            // The callback is given the title, or the row's FirstSentence when the title is empty.
            if (row is not null) return RecoverAsNew(uid, recoveredTitle(row.Title.Length > 0 ? row.Title : row.FirstSentence));
        }
        Query("DELETE FROM docs WHERE uid = $a", new object[] { uid });
        return null;
    }

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public string? Kv(string key)
    {
        string? value = null;
        Query("SELECT value FROM kv WHERE key = $a", new object[] { key }, r => value = r.GetString(0));
        return value;
    }

    public void SetKv(string key, string value) =>
        Query("INSERT OR REPLACE INTO kv (key, value) VALUES ($a, $b)", new object[] { key, value });

    /// <summary>Moves every doc, folder and outbox row from this store into <paramref name="other"/>
    /// and empties this one. Returns the number of docs read.</summary>
    /// <param name="other">The store that receives the rows.</param>
    public int MoveDrafts(Store other)
    {
        // n counts every doc read, including those skipped because the other store already held
        // the uid.
        int n = 0;
        // Rows are deleted here only when every read and every copy into other succeeded.
        bool ok = true;
        // INSERT OR IGNORE: a uid the other store already holds keeps its own copy.
        ok = Query("SELECT uid, title, content_json, y_state, plain, excerpt, words, lang, starred, created_at, updated_at, deleted_at, archived, folder FROM docs",
            null, r => {
            // Docs arrive in the other store with on_server = 0, so they are sent again from
            // there. Their clock columns start at zero and are restored from the meta_outbox rows
            // further down.
            ok = other.Query(
                "INSERT OR IGNORE INTO docs (uid, title, content_json, y_state, plain, excerpt, words, lang, starred, created_at, updated_at, deleted_at, archived, folder, on_server)\r\nVALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k, $l, $m, $n, 0)",
                Enumerable.Range(0, 14).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray()) && ok;
            // Each statement is written as call && ok, so the call still runs after an earlier
            // failure, and ok is read only after the row callback has had its chance to set it to
            // false.
            n++; }) && ok;
        // Folders are copied without their clocks, which start at zero in the other store.
        ok = Query("SELECT uid, name, sort_key, deleted FROM folders", null, r =>
            ok = other.Query("INSERT OR IGNORE INTO folders (uid, name, sort_key, deleted) VALUES ($a, $b, $c, $d)",
                new object?[] { r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3) }) && ok) && ok;
        ok = Query("SELECT uid, field, value, text, clock FROM folder_outbox", null, r =>
            ok = other.Query("INSERT OR REPLACE INTO folder_outbox (uid, field, value, text, clock) VALUES ($a, $b, $c, $d, $e)",
                new object?[] { r.GetString(0), r.GetString(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetInt64(4) }) && ok) && ok;
        // Folders and their outbox are removed as soon as those copies succeed, before the meta
        // and doc steps run.
        if (ok) Query("DELETE FROM folder_outbox", null, null);
        if (ok) Query("DELETE FROM folders", null, null);
        ok = Query("SELECT uid, field, value, clock, text FROM meta_outbox", null, r => {
            string uid = r.GetString(0), field = r.GetString(1);
            long value = r.GetInt64(2), clock = r.GetInt64(3);
            string? text = r.IsDBNull(4) ? null : r.GetString(4);
            ok = other.Query("INSERT OR REPLACE INTO meta_outbox (uid, field, value, text, clock) VALUES ($a, $b, $c, $d, $e)",
                new object?[] { uid, field, value, text, clock }) && ok;
            // Each queued field restores its clock on the copied doc. The rank fields also restore
            // their rank from the value bound to $c, and any other field name is treated as trash.
            string q = field switch {
                "pinned" => "UPDATE docs SET pinned_clock = $a WHERE uid = $b",
                "pin_rank" => "UPDATE docs SET pin_rank = $c, pin_rank_clock = $a WHERE uid = $b",
                "archived" => "UPDATE docs SET archived_clock = $a WHERE uid = $b",
                "folder" => "UPDATE docs SET folder_clock = $a WHERE uid = $b",
                "folder_rank" => "UPDATE docs SET folder_rank = $c, folder_rank_clock = $a WHERE uid = $b",
                _ => "UPDATE docs SET deleted_clock = $a WHERE uid = $b"
            };
            ok = other.Query(q, new object?[] { clock, uid, value }) && ok; }) && ok;
        if (ok) Query("DELETE FROM meta_outbox", null, null);
        if (ok) Query("DELETE FROM docs", null, null);
        return n;
    }

    public void CatchUpNewFields()
    {
        // Example: with SyncFields at 2, a missing or "1" entry resets the cursor and records "2",
        // so every later call returns at once.
        if (int.TryParse(Kv("fields"), out int v) && v >= SyncFields) return;
        SetKv("cursor", "0");   // resync from the start once so older copies pick up the newer fields
        SetKv("fields", SyncFields.ToString());
    }

    /// <summary>
    /// AssumeUniversal reads a string without an offset as UTC. Returns null for null or unparsable
    /// input, and otherwise seconds with millisecond precision.
    /// </summary>
    public static double? Date(string? s) => s is not null
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() / 1000.0 : null;

    /// <summary>
    /// The docs_ad trigger removes its search entry along with the row.
    /// </summary>
    public void DeleteForever(string uid) => Query("DELETE FROM docs WHERE uid = $a", new object[] { uid });

    /// <summary>Drop local tombstones trashed longer ago than the given age.</summary>
    public void PurgeTrash(double olderThanSeconds) =>
        Query("DELETE FROM docs WHERE deleted_at IS NOT NULL AND deleted_at < $a", new object[] { Now - olderThanSeconds });

    /// <summary>
    /// Draws 12 characters, each picked uniformly with RandomNumberGenerator from the 56-character
    /// alphabet, giving 56^12 possible uids.
    /// </summary>
    public static string NewUid()
    {
        const string alphabet = "23456789abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ";
        return string.Create(12, 0, (span, _) =>
        {
            for (int i = 0; i < span.Length; i++) span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        });
    }

    private void Exec(string sql)
    {
        try { using var c = _db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
        catch (Exception ex) { Timing.Log("sqlite: " + ex.Message); }
    }

    /// <summary>
    /// Parameters bind by position as $a, $b, $c..., so at most 26 args. SQL that names a letter
    /// twice reuses that arg.
    /// Returns false when the statement failed.
    /// </summary>
    internal bool Query(string sql, object?[]? args = null, Action<SqliteDataReader>? each = null)
    {
        // Parameter i is named $ plus the i-th letter, so args[0] is $a and args[2] is $c. null
        // binds as DBNull, and a bool as 1 or 0.
        try
        {
            using var c = _db.CreateCommand();
            c.CommandText = sql;
            if (args is not null)
                for (int i = 0; i < args.Length; i++)
                    c.Parameters.AddWithValue("$" + (char)('a' + i), args[i] switch { null => DBNull.Value, bool b => b ? 1L : 0L, var v => v });
            using var r = c.ExecuteReader();
            // Writes go through ExecuteReader too. Without a callback the reader is drained so the
            // whole statement runs.
            if (each is null) { while (r.Read()) { } return true; }
            while (r.Read()) each(r);
            return true;
        }
        catch (Exception ex) { Timing.Log("sqlite: " + ex.Message + " in " + sql.Trim().Split('\n')[0]); return false; }
    }
}
