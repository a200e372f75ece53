using System.Text.Json.Nodes;

namespace AIWritingPal;

/// <summary>
/// One note as listed: uid/title/excerpt/created_at/updated_at/deleted_at/starred/archived/
/// folder/words/lang. created_at and updated_at are ISO-8601 strings in JSON; deleted_at is a
/// Unix-seconds double.
/// </summary>
public sealed partial class DocRow
{
    /// <summary>
    /// Times go out as ISO strings except deleted_at, which stays a Unix-seconds number or null.
    /// </summary>
    public JsonObject ToJson() => new JsonObject
    {
        ["uid"] = Uid,
        ["title"] = Title,
        ["excerpt"] = Excerpt,
        ["created_at"] = Stamp(CreatedAt),
        ["updated_at"] = Stamp(UpdatedAt),
        ["deleted_at"] = DeletedAt is { } d ? d : null,
        ["starred"] = Pinned,
        ["archived"] = Archived,
        ["folder"] = Folder,
        ["words"] = Words,
        ["lang"] = Lang,
    };

    /// <summary>UTC ISO-8601 with millisecond precision and a trailing Z.</summary>
    public static string Stamp(double seconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000))
            .UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'");
}

/// <summary>One folder: a name and a position among its siblings, as kept in the `folders` table.</summary>
public sealed partial class FolderRow
{
    public JsonObject ToJson() => new JsonObject { ["uid"] = Uid, ["name"] = Name, ["sort_key"] = SortKey };
}
