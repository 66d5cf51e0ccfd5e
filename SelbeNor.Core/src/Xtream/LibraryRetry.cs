namespace SelbeNor.Core.Xtream;

// Delay before re-fetching a catalog whose fetch failed: five seconds the first time,
// doubling under sustained failure, capped at five minutes (a provider with persistent
// outage problems must not see the app hammer it).
public static class LibraryRetry
{
    public static readonly TimeSpan First = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Maximum = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The shift is capped at 10, so the ticks cannot overflow. Attempt 1 gives 10 s and attempt 5
    /// gives 160 s. From attempt 6 (320 s) the delay stays at 300 s.
    /// </summary>
    public static TimeSpan Delay(int attempt) =>
        attempt <= 0
            ? First
            : TimeSpan.FromTicks(Math.Min(Maximum.Ticks, First.Ticks << Math.Min(attempt, 10)));
}
