namespace AIWritingPal;

/// <summary>A folder this device knows about.</summary>
public sealed partial class FolderRow
{
    public string Uid { get; init; } = "";
    public string Name { get; set; } = "";
    /// <summary>Where the folder sits among the others, smaller first; see
    /// <see cref="FolderOrder"/>.</summary>
    public long SortKey { get; set; }

    /// <summary>
    /// An empty name shows the localized untitled label, while Name itself stays empty.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : L10n.T("app.folder.untitled");
}
