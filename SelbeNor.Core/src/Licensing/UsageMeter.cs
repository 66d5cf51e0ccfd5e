using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// Keeps up with the play count and live time, sealed away like the rest of license state. The day
/// follows a steady clock that setting the wall clock does not move; a day behind the recorded one is
/// only followed once it stands far enough behind it.
/// </summary>
public sealed class UsageMeter
{
    public const int DailyPlays = 10;
    public const int DailyLiveSeconds = 7200;
    /// <summary>How many days the clock must stand behind the recorded day before the day follows it
    /// back.</summary>
    public const int HealAfterDays = 30;

    /// <summary>How often live time is written back at the least.</summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Placeholder ids that fill the play list when today is counted as used up.
    /// </summary>
    private const string HeldPrefix = "#held-";
    private readonly SealedStore _store;
    private readonly TimeProvider _time;
    private readonly Func<long> _uptimeMs;
    // The boot the anchor point was taken under, in case a later reading is from the same one and so
    // can sit behind it; a different boot is never composed with it.
    private readonly string? _bootId;

    // A point on the clock that cannot move when that clock is set to some other time.
    private long _anchorMs;
    private long _anchorUp;
    private int _liveSeconds;
    private int _unsavedSeconds;
    private long _lastSave;
    private readonly object _sync = new();

    private string _day = "";
    private List<string> _playedIds = new();

    public UsageMeter(
        SealedStore store, TimeProvider? time = null, bool expectSaved = false,
        string? bootId = null, Func<long>? uptimeMs = null)
    {
        _store = store;
        _time = time ?? TimeProvider.System;
        _uptimeMs = uptimeMs ?? TrustedClock.UptimeOf(_time);
        _bootId = string.IsNullOrEmpty(bootId) ? null : bootId;
        var uptime = _uptimeMs();
        // The wall clock is the anchor unless state saved under this boot gives a later steady
        // point below.
        _anchorMs = _time.GetUtcNow().ToUnixTimeMilliseconds();
        _anchorUp = uptime;

        long? floor = null;
        var state = store.Read();
        // Missing state counts as lost only when the caller says some was expected.
        var lost = state.Tampered || (expectSaved && !state.Present);
        foreach (var payload in state.Valid)
        {
            var saved = Parse(payload);
            if (saved is null)
            {
                lost = true;
                continue;
            }

            // Every valid copy is merged. The later day wins outright, and the same day takes the
            // union of plays and the larger live time.
            Merge(saved);
            // State sealed under this boot carries its steady time forward by the uptime since.
            if (_bootId is not null && saved.Boot == _bootId
                && saved.Steady is { } sealed_ && uptime >= saved.UptimeAtSave)
            {
                // For example, Steady 5,000,000 saved at uptime 20,000 gives a floor of 5,010,000
                // at uptime 30,000.
                floor = Math.Max(floor ?? long.MinValue, sealed_ + (uptime - saved.UptimeAtSave));
            }
        }

        if (floor is { } carried)
        {
            // Only a same-boot seal moves the anchor. A new boot starts from the wall clock.
            _anchorMs = carried;
        }

        // The day is settled before anything is saved under it.
        lock (_sync)
        {
            // Settled first so the fill below lands on the current day rather than on a stale day
            // that would then be wiped.
            RollOver();
            if (lost)
            {
                WasTampered = true;
                UseUpToday();
            }

            Save();
        }
    }

    /// <summary>Whether saved usage was found altered, or missing when it was expected; today is then
    /// counted as used up.</summary>
    public bool WasTampered { get; }

    public int PlaysUsed
    {
        get
        {
            lock (_sync)
            {
                RollOver();
                // Never more than the limit.
                return Math.Min(_playedIds.Count, DailyPlays);
            }
        }
    }

    public int PlaysLeft => Math.Max(DailyPlays - PlaysUsed, 0);
    public int LiveUsed
    {
        get
        {
            lock (_sync)
            {
                RollOver();
                return Math.Min(_liveSeconds, DailyLiveSeconds);
            }
        }
    }

    public int LiveLeft => Math.Max(DailyLiveSeconds - LiveUsed, 0);
    public bool CanWatchLive => LiveLeft > 0;

    public DateTimeOffset ResetsAt
    {
        get
        {
            DateTime day;
            lock (_sync)
            {
                RollOver();
                // RollOver always leaves _day set, since an empty day is replaced by today.
                day = DateTime.ParseExact(_day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            var next = day.AddDays(1);
            // The reset is at local midnight after the recorded day, using the offset in force at
            // that moment.
            return new DateTimeOffset(next, _time.LocalTimeZone.GetUtcOffset(next));
        }
    }

    /// <summary>Replaying something already played today costs no more than the first time it was
    /// played.</summary>
    public bool CanPlay(string itemId)
    {
        lock (_sync)
        {
            RollOver();
            // An id already played stays allowed even once the limit is reached.
            return _playedIds.Contains(itemId) || _playedIds.Count < DailyPlays;
        }
    }

    public void RecordPlay(string itemId)
    {
        lock (_sync)
        {
            RollOver();
            // A repeat is neither counted nor saved again.
            if (_playedIds.Contains(itemId))
            {
                return;
            }

            _playedIds.Add(itemId);
            Save();
        }
    }

    public void AddLive(int seconds)
    {
        // Zero and negative amounts are ignored.
        if (seconds <= 0)
        {
            return;
        }

        lock (_sync)
        {
            RollOver();
            // Clamped so the sum cannot overflow int.
            _liveSeconds = (int)Math.Min(_liveSeconds + (long)seconds, int.MaxValue);
            _unsavedSeconds += seconds;
            // Saved after 30 unsaved seconds, 30 seconds since the last save, or on reaching the
            // limit, so an exhausted day survives a restart.
            if (_unsavedSeconds >= SaveEvery.TotalSeconds || _time.GetElapsedTime(_lastSave) >= SaveEvery || _liveSeconds >= DailyLiveSeconds)
            {
                Save();
            }
        }
    }

    public void Flush()
    {
        lock (_sync)
        {
            // Plays are saved as they are recorded, so only live time can be pending.
            if (_unsavedSeconds > 0)
            {
                Save();
            }
        }
    }

    // The anchor carried forward by uptime, so setting the wall clock does not move it.
    private long SteadyMs() => _anchorMs + Math.Max(0, _uptimeMs() - _anchorUp);

    /// <summary>
    /// The day comes from steady time in the provider's zone. The yyyy-MM-dd form makes ordinal
    /// order match date order.
    /// </summary>
    private string Today() =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(SteadyMs()), _time.LocalTimeZone)
            .DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Merge(SavedUsage saved)
    {
        // Empty and duplicate ids are dropped.
        var plays = (saved.Plays ?? new())
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).ToList();
        // The initial "" sorts before every day, so the first valid copy always takes over.
        var day = string.CompareOrdinal(saved.Day, _day);
        if (day > 0)
        {
            // A later day replaces what was held.
            _day = saved.Day;
            _playedIds = plays;
            _liveSeconds = Math.Max(saved.LiveSeconds, 0);
            return;
        }

        // A copy for an earlier day is ignored.
        if (day == 0)
        {
            _playedIds = _playedIds.Union(plays, StringComparer.Ordinal).ToList();
            _liveSeconds = Math.Max(_liveSeconds, Math.Max(saved.LiveSeconds, 0));
        }
    }

    private void RollOver()
    {
        var today = Today();
        var cmp = string.CompareOrdinal(today, _day);
        if (cmp == 0)
        {
            return;
        }

        // A later day, or the first one, starts afresh.
        if (cmp > 0 || _day.Length == 0)
        {
            // A later day, or the first one, starts afresh.
            _day = today;
            _playedIds = new();
            _liveSeconds = 0;
            Save();
            return;
        }

        // Behind the recorded day: the old day and its usage are kept, and the day only follows the
        // clock back once it stands more than HealAfterDays behind.
        if (DateTime.ParseExact(_day, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            - DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture) > TimeSpan.FromDays(HealAfterDays))
        {
            // For example, recorded 2026-03-10 against today 2026-02-01 is 37 days, so the day
            // follows. Only the day moves; the counts held are kept.
            _day = today;
            Save();
        }
    }

    private void UseUpToday()
    {
        // Max, so a larger recorded total is not lowered.
        _liveSeconds = Math.Max(_liveSeconds, DailyLiveSeconds);
        // Filled up to the day's limit with placeholder entries.
        for (var i = 0; _playedIds.Count < DailyPlays; i++)
        {
            // Indices already present are skipped. The loop ends as soon as the limit is reached
            // and does not run when it already is.
            if (!_playedIds.Contains(HeldPrefix + i))
            {
                _playedIds.Add(HeldPrefix + i);
            }
        }
    }

    private void Save()
    {
        _unsavedSeconds = 0;
        _lastSave = _time.GetTimestamp();
        // Steady and uptime at save let a later start in the same boot carry steady time forward.
        _store.Write(JsonSerializer.Serialize(new SavedUsage
        {
            Day = _day,
            Plays = _playedIds.ToList(),
            LiveSeconds = _liveSeconds,
            Boot = _bootId,
            Steady = SteadyMs(),
            UptimeAtSave = _uptimeMs(),
        }));
    }

    private static SavedUsage? Parse(string payload)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<SavedUsage>(payload);
            // A Day not in yyyy-MM-dd form makes the whole payload count as lost.
            return saved is not null && DateTime.TryParseExact(
                saved.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? saved : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class SavedUsage
    {
        public string Day { get; set; } = "";

        public List<string>? Plays { get; set; }

        public int LiveSeconds { get; set; }

        public string? Boot { get; set; }

        public long? Steady { get; set; }

        [JsonPropertyName("Up")]
        public long UptimeAtSave { get; set; }
    }
}
