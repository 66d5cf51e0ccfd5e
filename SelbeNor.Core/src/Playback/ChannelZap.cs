namespace SelbeNor.Core.Playback;

/// <summary>
/// How channel changing moves through the visible list.
/// </summary>
public static class ChannelZap
{
    /// <summary>A typed number commits after the digits stop.</summary>
    public const int NumberCommitDelayMs = 1500;

    /// <summary>
    /// The step a channel key moves by: +1 for Channel+, -1 for Channel-.
    /// </summary>
    public static int ChannelKeyDelta(bool channelUp)
        => channelUp ? 1 : -1;

    /// <summary>How entering a number should scroll to the channel it reaches.</summary>
    public static int Direction(int from, int to) => to >= from ? 1 : -1;

    /// <summary>The number drawn next to a channel: the provider's, else its position.</summary>
    public static int NumberOf(int providerNumber, int index)
        => providerNumber > 0 ? providerNumber : index + 1;

    /// <summary>
    /// The row a zap lands on. The list wraps at its ends; an empty list gives
    /// -1. From no selection, forward lands on the first row and backward on
    /// the last.
    /// </summary>
    public static int Step(int index, int delta, int count)
    {
        if (count <= 0) return -1;
        if (index < 0 || index >= count) return delta >= 0 ? 0 : count - 1;
        // The double modulo wraps negative steps and steps larger than the list. For example,
        // index 0, delta -1 and count 10 give 9.
        return ((index + delta) % count + count) % count;
    }
}
