namespace AIWritingPal;

/// <summary>
/// Where a pinned document sits among the pinned group (bigger = earlier): between two
/// neighbours when there's room, otherwise a fixed stretch past the far end; null when there
/// is no room left, so the pinned group gets renumbered.
/// </summary>
public static class PinOrder
{
    public const long Step = 4096000;
    public static long? Between(long? above, long? below, long now)
    {
        // A pin at the top gets now, but always ranks at least one above the current first pin.
        if (above is null) return below is null ? now : Math.Max(now, below.Value + 1);
        // A pin at the bottom goes 60 steps (245,760,000) below the last one. When that would not
        // stay above zero, null asks for renumbering.
        if (below is null) return above.Value > 60 * Step ? above.Value - 60 * Step : null;
        // A gap under 2 leaves no whole number between the neighbours.
        if (above.Value - below.Value < 2) return null;
        // For example, above 10 and below 4 give 7.
        return below.Value + (above.Value - below.Value) / 2;
    }

    public static long[] Renumbered(int count, long now) =>
        Enumerable.Range(0, count).Select(i => Math.Max(1, now - i * Step)).ToArray();
}
