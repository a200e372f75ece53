namespace AIWritingPal;

/// <summary>A group in the side list: the pinned items, one folder, or the recent ones.</summary>
public abstract record SideGroup
{
    /// <summary>
    /// Records compare by value: any two Pinned are equal, and InFolder groups are equal when their
    /// Uid matches.
    /// </summary>
    public sealed record Pinned : SideGroup;

    public sealed record InFolder(string Uid) : SideGroup;

    public sealed record Recent : SideGroup;
}
