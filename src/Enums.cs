namespace AIWritingPal;

/// <summary>The page the window shows.</summary>
public enum Route { Home, Doc, Drafts, Templates, Settings, Capture }

/// <summary>Which drafts the Drafts page lists.</summary>
public enum DraftsFilter { All, Pinned, Archived, Trash }

/// <summary>Where the open draft stands with the account server.</summary>
public enum SyncStatus { Local, Synced, Syncing, Pending, Offline, Paused, SignedOut }
