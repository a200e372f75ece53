namespace AIWritingPal;

/// <summary>
/// Where a folder sits among the others (smaller = earlier): the same rule as
/// <see cref="PinOrder"/>, but in ascending order, and renumbering counts up to now.
/// </summary>
public static class FolderOrder
{
    public static long? Between(long? prev, long? next, long now)
    {
        // An item added at the end gets now, but always at least one past the current last.
        if (next is null) return prev is null ? now : Math.Max(now, prev.Value + 1);
        // An item placed first goes 60 steps below the current first one, or gets null when that
        // would not stay above zero.
        if (prev is null) return next.Value > 60 * PinOrder.Step ? next.Value - 60 * PinOrder.Step : null;
        if (next.Value - prev.Value < 2) return null;
        return prev.Value + (next.Value - prev.Value) / 2;
    }

    public static long[] Renumbered(int count, long now) =>
        Enumerable.Range(0, count).Select(i => Math.Max(1, now - (count - 1 - i) * PinOrder.Step)).ToArray();
}
