using System.Net.Http.Headers;

namespace SelbeNor.Core.Xtream;

/// <summary>When an origin has said stop, for how long it's asked.
///
/// Held per origin, not per URL: a provider's logos, posters and API all hang off one
/// host, so a refusal from one of them holds for all of them.</summary>
public sealed class OriginCooldowns
{
    /// <summary>What to wait when a refusal carries no instruction.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(60);

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _until =
        new(StringComparer.OrdinalIgnoreCase);

    /// <param name="now">Injectable for tests; defaults to the UTC clock.</param>
    public OriginCooldowns(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>The authority of a URI — `http://host:port`, which is how a provider's
    /// logos and its API all hang off one host.</summary>
    public static string OriginOf(Uri uri) => uri.GetLeftPart(UriPartial.Authority);

    /// <summary>How much longer this origin is to be left alone; zero when it isn't.</summary>
    public TimeSpan Remaining(Uri uri)
    {
        // Limit writes this dictionary under the same lock, so a read never sees a half-finished
        // update.
        lock (_gate)
            return _until.TryGetValue(OriginOf(uri), out var until)
                ? MaxWait(until - _now())
                : TimeSpan.Zero;
    }

    /// <summary>How long to wait, from a `Retry-After` header and the moment it was read.
    /// A delta is taken as it is, a date-form value is measured from now; absent,
    /// <see cref="DefaultWait"/>. Never negative. Static and clock-free so the rule is
    /// provable without standing up a response.</summary>
    public static TimeSpan WaitFrom(RetryConditionHeaderValue? header, DateTimeOffset now)
    {
        // Subtraction binds tighter than ??, so this reads Delta, else Date minus now, else
        // DefaultWait. A header with neither value also falls back to the default. A date 30 s
        // ahead gives 30 s.
        var wait = header?.Delta ?? header?.Date - now ?? DefaultWait;
        // A date already in the past comes out negative and is clamped to zero.
        return MaxWait(wait);
    }

    /// <summary>Record a refusal, keeping whichever waiting runs longer: an image's 429 must
    /// not cut short a playlist's 503 against the same host, and both must be visible to
    /// the same `Remaining` for the gate to mean anything.</summary>
    public TimeSpan Limit(Uri uri, RetryConditionHeaderValue? header)
    {
        lock (_gate)
        {
            // The clock is read once, so the wait and the deadline come from the same instant.
            var now = _now();
            var wait = WaitFrom(header, now);
            var until = now + wait;

            var origin = OriginOf(uri);
            // A later deadline always wins. If 120 s are already recorded, a new 10 s refusal
            // leaves them in place.
            if (!_until.TryGetValue(origin, out var current) || until > current)
                _until[origin] = until;

            // This refusal's own wait, which can be shorter than the deadline actually stored.
            return wait;
        }
    }

    /// <summary>
    /// Also turns a deadline already passed into zero for Remaining.
    /// </summary>
    private static TimeSpan MaxWait(TimeSpan wait) => wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
}
