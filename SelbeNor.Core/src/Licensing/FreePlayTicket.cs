namespace SelbeNor.Core.Licensing;

/// <summary>
/// One free looping-playback start for the visible item. Duplicate playback events
/// for that item do not consume another start; another item makes another start
/// available (RTL-PORT-SPEC §3.1).
/// </summary>
public sealed class FreePlayTicket
{
    private readonly string? _itemId;
    private bool _counted;

    /// <summary>
    /// A null itemId means the ticket never counts.
    /// </summary>
    public FreePlayTicket(string? itemId)
    {
        _itemId = itemId;
    }

    /// <summary>True after the looping start for the visible item has been counted.</summary>
    public bool Counted => _counted;

    /// <summary>
    /// Counts the looping start, at most once for the visible item: non-Pro access,
    /// no counted start yet, and a usable item identity are all required. Returns
    /// true exactly on the call that records the start.
    /// </summary>
    public bool PlaybackStarted(UsageMeter? usage, bool isPro)
    {
        // A refused call leaves the ticket uncounted, so a later call with a meter and non-Pro
        // access can still count.
        if (_counted || _itemId is null || usage is null || isPro) return false;
        // The flag is set before RecordPlay, so if RecordPlay throws, the start stays counted and
        // is not retried.
        _counted = true;
        usage.RecordPlay(_itemId);
        return true;
    }
}
