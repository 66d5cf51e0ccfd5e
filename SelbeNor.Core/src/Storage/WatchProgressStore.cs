using System.Text.Json.Serialization;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

/// <summary>Watch progress keyed by content identity (kind:streamId).</summary>
public sealed class WatchProgressStore
{
    /// <summary>
    /// TrimLocked keeps the store at or below this many entries by dropping "live:" keys first,
    /// then those with the oldest UpdatedAt.
    /// </summary>
    internal const int MaxEntries = 10000;
    /// <summary>Positions below this count as not yet started. Dropping back
    /// below it on a finished entry is not treated as a new viewing.</summary>
    internal const long RewatchThresholdMs = 30_000L;
    /// <summary>Raised with the changed key, outside the lock.</summary>
    public event Action<string>? Changed;

    private readonly string _path;
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries;
    // _lock only guards the in-memory copy (taken as a snapshot under _lock,
    // then written outside it); _writeLock orders the file writes themselves.
    private readonly object _writeLock = new();
    private readonly string _hiddenPath;
    private readonly Dictionary<string, DateTimeOffset> _hidden;
    /// <summary>
    /// Set by every change. Save writes only while it is set, and sets it again if the write
    /// throws.
    /// </summary>
    private bool _dirty;

    public WatchProgressStore(string directory)
    {
        _path = Path.Combine(directory, "progress.json");
        // When Read gives null, the store starts empty. The hidden watermarks load the same way.
        _entries = JsonFile.Read<Dictionary<string, Entry>>(_path) ?? new Dictionary<string, Entry>();
        _hiddenPath = Path.Combine(directory, "continue-hidden.json");
        _hidden = JsonFile.Read<Dictionary<string, DateTimeOffset>>(_hiddenPath)
            ?? new Dictionary<string, DateTimeOffset>();
    }

    public long ResumePositionMs(string key)
    {
        lock (_lock)
            return _entries.TryGetValue(key, out var e) ? ResumePoint(e.PositionMs, e.DurationMs) : 0L;
    }

    /// <summary>Where to resume playing: zero below the threshold or once
    /// finished, otherwise the saved position.</summary>
    public static long ResumePoint(long positionMs, long durationMs)
    {
        if (positionMs < RewatchThresholdMs) return 0L;
        if (IsFinishedAt(positionMs, durationMs)) return 0L;
        return positionMs;
    }

    /// <summary>
    /// Finished means at least 95% of a known duration. For example, a 3,600,000 ms item is
    /// finished from 3,420,000 ms. A zero or negative duration never counts as finished.
    /// </summary>
    public static bool IsFinishedAt(long positionMs, long durationMs)
        => durationMs > 0 && positionMs >= durationMs * 0.95;

    /// <summary>Whether a position is worth saving: past the threshold, or
    /// finished.</summary>
    public static bool ShouldSavePosition(long positionMs, long durationMs)
        => positionMs >= RewatchThresholdMs || IsFinishedAt(positionMs, durationMs);
    /// <summary>
    /// Records a playback report for key, then raises Changed, except when a finished, visible
    /// entry is left untouched.
    /// </summary>
    public void Update(string key, long positionMs, long durationMs)
    {
        lock (_lock)
        {
            // Dropping below the threshold on a finished entry is not a new
            // viewing: the finished position is kept, and only a hidden entry
            // is brought back.
            if (_entries.TryGetValue(key, out var previous)
                && IsFinishedAt(previous.PositionMs, previous.DurationMs)
                && positionMs < RewatchThresholdMs
                && !IsFinishedAt(positionMs, durationMs))
            {
                // The entry is still visible, so nothing changes and Changed is not raised.
                if (!previous.Hidden) return;
                // Entries are replaced, not mutated, because Save serializes a shallow snapshot
                // outside _lock that still holds the old Entry objects.
                var copy = previous.Copy(); copy.Hidden = false;
                // Bringing the entry back counts as watching now, so WatchedAt follows the
                // advanced update time.
                copy.UpdatedAt = Newer(previous.UpdatedAt); copy.WatchedAt = copy.UpdatedAt;
                _entries[key] = copy; _dirty = true;
            }
            else
            {
                // Any other report replaces position and duration, unhides the entry and counts as
                // watching now.
                var e = _entries.TryGetValue(key, out var p) ? p.Copy() : new Entry();
                e.PositionMs = positionMs; e.DurationMs = durationMs;
                e.Hidden = false;
                // A new entry takes the clock as it is. An existing one must move strictly past
                // its previous UpdatedAt so MergeRemote prefers this change.
                e.UpdatedAt = p is null ? DateTimeOffset.UtcNow : Newer(p.UpdatedAt);
                e.WatchedAt = e.UpdatedAt;
                _entries[key] = e;
                _dirty = true;
                TrimLocked();
            }
        }
        // Raised after _lock is released, so handlers never run while it is held.
        Changed?.Invoke(key);
    }

    /// <summary>
    /// Keeps update times strictly increasing even if the clock steps back. For example, previous
    /// 12:00:00.500 with the clock at 12:00:00.400 gives 12:00:00.501.
    /// </summary>
    private static DateTimeOffset Newer(DateTimeOffset previous)
    {
        var now = DateTimeOffset.UtcNow;
        return now > previous ? now : previous.AddMilliseconds(1);
    }

    /// <summary>Hides <paramref name="key"/> from Continue without deleting it.
    /// Its watch time is kept and its update time advanced. Returns the new
    /// update time so synchronization can carry the change to another device,
    /// or null when there is no entry.</summary>
    public DateTimeOffset? SetHidden(string key)
    {
        DateTimeOffset updated;
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var previous)) return null;
            var e = previous.Copy(); e.Hidden = true;
            // Hiding is not watching. WatchedAt is pinned to the old last-watched time, so
            // Recently watched order does not move while UpdatedAt advances.
            e.WatchedAt = previous.LastWatched;
            e.UpdatedAt = updated = Newer(previous.UpdatedAt);
            _entries[key] = e; _dirty = true;
        }
        Changed?.Invoke(key);
        return updated;
    }

    /// <summary>Replaces a synthetic key's display metadata without changing its position/duration.</summary>
    public void Describe(string key, string title, string subtitle = "", string imageUrl = "",
        int seriesId = 0, string extension = "")
    {
        lock (_lock)
        {
            // When the metadata is unchanged, the entry is not marked dirty and Changed is not
            // raised.
            if (_entries.TryGetValue(key, out var e)
                && e.Title == (title ?? "") && e.Subtitle == (subtitle ?? "")
                && e.ImageUrl == (imageUrl ?? "")
                && e.SeriesId == seriesId && e.Extension == (extension ?? ""))
                return;
            // A new entry made here has zero position, so ResumePoint is zero and it stays out of
            // InProgress.
            var updated = _entries.TryGetValue(key, out var old) ? old.Copy() : new Entry { UpdatedAt = DateTimeOffset.UtcNow };
            updated.Title = title ?? "";
            updated.Subtitle = subtitle ?? "";
            updated.ImageUrl = imageUrl ?? "";
            updated.SeriesId = seriesId;
            updated.Extension = extension ?? "";
            _entries[key] = updated; _dirty = true;
            TrimLocked();
        }
        Changed?.Invoke(key);
    }

    /// <summary>The saved entry for a content key, if any.</summary>
    public ProgressEntry? Get(string key)
    {
        lock (_lock)
            return _entries.TryGetValue(key, out var e) ? e.ToPublic(key) : null;
    }

    /// <summary>Every saved entry, most recently watched first.</summary>
    public IReadOnlyList<ProgressEntry> Entries()
    {
        lock (_lock)
            return _entries.OrderByDescending(e => e.Value.LastWatched)
                .Select(e => e.Value.ToPublic(e.Key)).ToList();
    }

    /// <summary>Entries with a resume position worth offering, most recently
    /// updated first.</summary>
    public IReadOnlyList<ProgressEntry> InProgress(int max = 50)
    {
        // Ordered by UpdatedAt, unlike Entries, which orders by last watched.
        lock (_lock)
            return _entries.Where(e => ResumePoint(e.Value.PositionMs, e.Value.DurationMs) > 0)
                .OrderByDescending(e => e.Value.UpdatedAt)
                .Take(Math.Max(0, max))
                .Select(e => e.Value.ToPublic(e.Key)).ToList();
    }

    /// <summary>Drops one entry. True when there was one to drop.</summary>
    public bool Remove(string key)
    {
        bool removed;
        lock (_lock) { removed = _entries.Remove(key); _dirty |= removed; }
        if (removed) Changed?.Invoke(key);
        return removed;
    }

    /// <summary>Hides what was watched at or before <paramref name="upTo"/> from
    /// Continue watching, without erasing Recently watched or position data.</summary>
    public void HideFromContinue(string groupKey, DateTimeOffset upTo)
    {
        lock (_lock)
        {
            // Changed is not raised for watermark changes. Save writes them to the hidden file.
            _hidden[groupKey] = upTo;
            _dirty = true;
        }
    }

    /// <summary>The current dismissal watermarks keyed by synthetic progress key.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> HiddenFromContinue()
    {
        lock (_lock) return new Dictionary<string, DateTimeOffset>(_hidden);
    }

    /// <summary>Applies a remote watch fact if it is at least as new as ours.</summary>
    public bool MergeRemote(WatchSyncEntry remote, bool force = false, bool trim = true)
    {
        lock (_lock)
        {
            var existed = _entries.TryGetValue(remote.Key, out var previous);
            // Compared in whole milliseconds, as the remote time is Unix ms. On a tie the remote
            // fact applies. force skips the age check.
            if (!force && existed && previous!.UpdatedAt.ToUnixTimeMilliseconds() > remote.UpdatedAt)
                return false;
            // A remote delete drops the entry outright. It returns false when there was nothing to
            // drop.
            if (remote.Deleted)
            {
                var changed = _entries.Remove(remote.Key);
                _dirty |= changed;
                return changed;
            }
            var (title, subtitle) = DisplayText(remote);
            // A completed remote fact with no duration becomes a finished entry. For example,
            // position 0 and duration 0 give position 1000 and duration 1000.
            var duration = remote.Completed && remote.DurationMs <= 0
                ? Math.Max(1000L, remote.PositionMs)
                : remote.DurationMs;
            var candidate = new Entry
            {
                PositionMs = remote.Completed ? duration : remote.PositionMs,
                DurationMs = duration,
                UpdatedAt = DateTimeOffset.FromUnixTimeMilliseconds(remote.UpdatedAt),
                Title = title,
                Subtitle = subtitle,
                ImageUrl = remote.ImageUrl ?? "",
                SeriesId = remote.SeriesId,
                Extension = remote.Extension ?? "",
                Hidden = remote.Hidden,
            };
            // If position and duration are unchanged, for example a remote hide or a metadata
            // change, the local watch time is kept. Otherwise the remote update time counts as the
            // watch time.
            candidate.WatchedAt = existed && previous!.PositionMs == candidate.PositionMs
                && previous.DurationMs == candidate.DurationMs
                ? previous.LastWatched : candidate.UpdatedAt;
            // An identical fact, such as our own change echoed back, neither marks the store dirty
            // nor reports a change.
            if (existed && previous!.SameAs(candidate)) return false;
            _entries[remote.Key] = candidate;
            _dirty = true;
            // With trim false, the count may exceed MaxEntries until Trim runs.
            if (trim) TrimLocked();
            return true;
        }
    }

    /// <summary>Display title and subtitle for a remote entry; episodes show the
    /// series name and an SxxEyy code.</summary>
    internal static (string Title, string Subtitle) DisplayText(WatchSyncEntry remote)
    {
        var title = remote.Title ?? "";
        var subtitle = remote.Subtitle ?? "";
        var series = remote.SeriesName ?? "";
        // Only episodes that carry a series name are reworded. For them the title becomes the
        // series name.
        if (remote.Kind != "episode" || series.Length == 0) return (title, subtitle);
        if (remote.Season > 0)
        {
            // For example, season 2, episode 5 gives "S02E05", and a subtitle such as "S02E05 ·
            // <title>". A subtitle that already starts with the code is kept.
            var code = $"S{remote.Season:00}E{remote.Episode:00}";
            if (!subtitle.StartsWith(code, StringComparison.Ordinal))
            {
                var t = EpisodeTitles.Clean(title, series);
                subtitle = t.Length > 0 ? code + " · " + t : code;
            }
        }
        return (series, subtitle);
    }

    public void Save()
    {
        // Lock order is _writeLock, then _lock, never the reverse. Concurrent saves therefore
        // write whole snapshots one after another.
        lock (_writeLock)
        {
            Dictionary<string, Entry> snapshot;
            Dictionary<string, DateTimeOffset> hidden;
            lock (_lock)
            {
                if (!_dirty) return;
                // Cleared before writing, so changes made during the write mark the store dirty
                // again and are saved next time.
                _dirty = false;
                snapshot = new Dictionary<string, Entry>(_entries);
                hidden = new Dictionary<string, DateTimeOffset>(_hidden);
            }
            try
            {
                JsonFile.Write(_path, snapshot);
                JsonFile.Write(_hiddenPath, hidden);
            }
            catch
            {
                // A failed write leaves the data marked unsaved for the next Save. The exception
                // still reaches the caller.
                lock (_lock) _dirty = true;
                throw;
            }
        }
    }

    public void Trim()
    {
        lock (_lock) TrimLocked();
    }

    private void TrimLocked()
    {
        if (_entries.Count <= MaxEntries) return;
        // Live keys go first regardless of age, then the oldest UpdatedAt. For example, 10,002
        // entries lose 2.
        foreach (var old in _entries.OrderBy(e => e.Key.StartsWith("live:", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(e => e.Value.UpdatedAt).Take(_entries.Count - MaxEntries).ToList())
            _entries.Remove(old.Key);
        _dirty = true;
    }

    public sealed class Entry
    {
        public long PositionMs { get; set; }
        public long DurationMs { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        /// <summary>When this was last watched, separate from
        /// <see cref="UpdatedAt"/>, which records the last change to the entry.
        /// Null means it was not recorded.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? WatchedAt { get; set; }
        /// <summary>Null falls back to UpdatedAt; see that property.</summary>
        [JsonIgnore]
        internal DateTimeOffset LastWatched => WatchedAt ?? UpdatedAt;
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public int SeriesId { get; set; }
        public string Extension { get; set; } = "";
        /// <summary>Left out of the file while false.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Hidden { get; set; }

        /// <summary>
        /// The copy is shallow. That is enough because the members are value types or strings.
        /// </summary>
        internal Entry Copy() => (Entry)MemberwiseClone();

        /// <summary>
        /// Times are compared in milliseconds, the precision synced facts carry.
        /// </summary>
        internal bool SameAs(Entry other) => PositionMs == other.PositionMs && DurationMs == other.DurationMs
            && UpdatedAt.ToUnixTimeMilliseconds() == other.UpdatedAt.ToUnixTimeMilliseconds()
            && (Title ?? "") == other.Title && (Subtitle ?? "") == other.Subtitle
            && (ImageUrl ?? "") == other.ImageUrl && SeriesId == other.SeriesId
            && (Extension ?? "") == other.Extension && Hidden == other.Hidden
            && LastWatched.ToUnixTimeMilliseconds() == other.LastWatched.ToUnixTimeMilliseconds();

        internal ProgressEntry ToPublic(string key) => new(
            key, PositionMs, DurationMs, UpdatedAt, Title ?? "", Subtitle ?? "",
            ImageUrl ?? "", SeriesId, Extension ?? "", Hidden, WatchedAt);
    }
}
