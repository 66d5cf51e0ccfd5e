namespace SelbeNor.Core.Playback;

/// <summary>Recall keeps the last watched channel.</summary>
public sealed class ChannelRecall
{
    private int _previous = -1;

    public int Previous => _previous;

    /// <summary>Records the channel being replaced. "Last channel" is the one
    /// just watched, not the first.</summary>
    public void Moved(int from, int to)
    {
        // A negative from, meaning no channel yet, and re-selecting the same channel are ignored,
        // so Previous keeps the last real switch.
        if (from >= 0 && from != to) _previous = from;
    }

    /// <summary>The channel to go back to, or null when there is none that
    /// still exists in the current panel.</summary>
    public int? Target(int current, int count)
    {
        // Checked at use, since the list may have shrunk since the move.
        if (_previous < 0 || _previous >= count || _previous == current) return null;
        return _previous;
    }
}
