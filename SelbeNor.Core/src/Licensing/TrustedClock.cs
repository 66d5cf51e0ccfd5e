using System.Text.Json;
using System.Text.Json.Serialization;
using SelbeNor.Core.Storage;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// A clock for the sealed state that never goes backwards because the wall clock did: it keeps a
/// sealed high-water mark, carries it forward by uptime within one boot, and follows a server's time
/// once one has been seen.
/// </summary>
public sealed class TrustedClock
{
    /// <summary>How far the wall clock may stand from a server's time and still be taken as agreeing
    /// with it.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    /// <summary>How far the high-water mark may move before it is written back.</summary>
    private const long SaveEveryMs = 60_000;

    private readonly TimeProvider _time;
    private readonly SealedStore _store;
    private readonly Func<long> _uptimeMs;
    // The boot each kept uptime reading was taken under; readings from another boot are not carried
    // forward by the uptime in hand.
    private readonly string? _bootId;

    private long _highWaterMs;
    private long _highWaterUptime;
    private long? _serverMs;
    private long _serverUptime;
    private long _savedHighWaterMs;

    private readonly object _sync = new();

    public TrustedClock(TimeProvider time, SealedStore store, string? bootId = null, Func<long>? uptimeMs = null)
    {
        _time = time;
        _store = store;
        // An empty boot id counts as none. With none, no saved reading is ever carried forward by
        // uptime.
        _bootId = string.IsNullOrEmpty(bootId) ? null : bootId;
        _uptimeMs = uptimeMs ?? UptimeOf(time);

        var state = store.Read();
        HadSavedState = state.Present;

        // Starts from the wall clock. Saved marks can only raise it.
        var uptime = _uptimeMs();
        var wall = WallMs;
        _highWaterMs = wall;
        _highWaterUptime = uptime;

        var anyValid = false;
        foreach (var payload in state.Valid)
        {
            var saved = Parse(payload);
            if (saved is null)
            {
                // A payload that opened but will not parse counts as tampered, like one that never
                // opened.
                state = state with { Tampered = true };
                continue;
            }

            anyValid = true;
            var sameBoot = _bootId is not null && saved.Boot == _bootId && uptime >= saved.UptimeAtSave;
            // For example, a mark of 1,000,000 saved at uptime 50,000 becomes 1,030,000 at uptime
            // 80,000. From another boot, or with uptime behind the save, the mark is taken as it
            // stands.
            var kept = saved.HighWaterMs + (sameBoot ? uptime - saved.UptimeAtSave : 0);
            if (kept > _highWaterMs)
            {
                _highWaterMs = kept;
                _highWaterUptime = uptime;
            }

            // A server reading is anchored to uptime, so it is only carried within the boot it was
            // taken in.
            if (sameBoot && saved.ServerMs is { } server && uptime >= saved.ServerUptime)
            {
                _serverMs = server;
                _serverUptime = saved.ServerUptime;
            }
        }

        // One usable copy is enough to clear this, however many others were damaged.
        Tampered = state.Tampered && !anyValid;
        // Writes the merged mark back to every place. This is skipped while Tampered.
        Save();
    }

    /// <summary>Whether any place held saved state from before at all.</summary>
    public bool HadSavedState { get; }

    /// <summary>Whether saved state was found but none of it could be opened; cleared once a server's
    /// time is seen.</summary>
    public bool Tampered { get; private set; }

    public DateTimeOffset Now
    {
        get
        {
            lock (_sync)
            {
                var uptime = _uptimeMs();
                // The Max guards against an uptime reading behind the stored one, so the mark is
                // never carried backwards.
                var presence = _highWaterMs + Math.Max(0, uptime - _highWaterUptime);
                var wall = _serverMs is { } server
                    ? server + Math.Max(0, uptime - _serverUptime)
                    : WallMs;
                // The later of the carried mark and the wall or server time. A wall clock set back
                // cannot pull Now below the mark.
                var now = Math.Max(presence, wall);
                if (now > _highWaterMs)
                {
                    _highWaterMs = now;
                    _highWaterUptime = uptime;
                }

                // Written at most once per minute of movement. Movement since then survives only
                // through Flush or a later save.
                if (_highWaterMs - _savedHighWaterMs >= SaveEveryMs)
                {
                    Save();
                }

                return DateTimeOffset.FromUnixTimeMilliseconds(now);
            }
        }
    }

    /// <summary>Moves the clock forward to a time seen elsewhere, never back.</summary>
    public void Raise(DateTimeOffset seen)
    {
        lock (_sync)
        {
            var ms = seen.ToUnixTimeMilliseconds();
            // Only forward. An earlier time is ignored.
            if (ms > _highWaterMs)
            {
                _highWaterMs = ms;
                _highWaterUptime = _uptimeMs();
                Save();
            }
        }
    }

    /// <summary>Takes a server's time as the wall clock from now on, and clears the tampered state.</summary>
    public void ObserveServerTime(DateTimeOffset serverTime)
    {
        lock (_sync)
        {
            var uptime = _uptimeMs();
            var ms = serverTime.ToUnixTimeMilliseconds();
            // Ahead of what was already held is always taken as the high-water mark; behind it only
            // while the local clock agrees with the server within the tolerance.
            if (ms >= _highWaterMs
                || Math.Abs(WallMs - ms) <= (long)Tolerance.TotalMilliseconds)
            {
                _highWaterMs = ms;
                _highWaterUptime = uptime;
            }

            // Taken even when the mark did not move, so Now follows server plus uptime from here
            // on.
            _serverMs = ms;
            _serverUptime = uptime;
            // Cleared before Save, which otherwise writes nothing.
            Tampered = false;
            Save();
        }
    }

    public void Flush()
    {
        lock (_sync)
        {
            Save();
        }
    }

    private long WallMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    private void Save()
    {
        if (Tampered)
        {
            // What can no longer be honoured is not written back as though it were.
            return;
        }

        // Recorded here so Now can measure the next minute from this point.
        _savedHighWaterMs = _highWaterMs;
        _store.Write(JsonSerializer.Serialize(new Saved
        {
            HighWaterMs = _highWaterMs,
            UptimeAtSave = _highWaterUptime,
            Boot = _bootId,
            ServerMs = _serverMs,
            ServerUptime = _serverUptime,
        }));
    }

    private static Saved? Parse(string payload)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(payload);
            // A mark of zero or below counts as unparsable.
            return saved is not null && saved.HighWaterMs > 0 ? saved : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Saved
    {
        [JsonPropertyName("Hw")]
        public long HighWaterMs { get; set; }

        [JsonPropertyName("Up")]
        public long UptimeAtSave { get; set; }

        public string? Boot { get; set; }

        [JsonPropertyName("Srv")]
        public long? ServerMs { get; set; }

        [JsonPropertyName("SrvUp")]
        public long ServerUptime { get; set; }
    }

    // A provider other than the system one is asked for its own timestamps, so a fake clock's uptime
    // moves with it.
    internal static Func<long> UptimeOf(TimeProvider time)
    {
        if (!ReferenceEquals(time, TimeProvider.System))
        {
            // A fake provider's ticks converted to milliseconds, so its uptime moves with its own
            // clock.
            return () => (long)(time.GetTimestamp() * 1000.0 / time.TimestampFrequency);
        }

        return () => Environment.TickCount64;
    }
}
