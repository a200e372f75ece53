namespace AIWritingPal;

/// <summary>Counts for the status bar.</summary>
public readonly record struct Stats(int Words, int Sel, int Chars, int Minutes);
