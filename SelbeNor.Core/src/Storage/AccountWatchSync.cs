/*
 * Keeps local watch progress and library changes in sync with a remote server, either the
 * account's provider or a central endpoint. Store changes become pending entries keyed by item.
 * Each key's timestamps only ever increase, so an acknowledgement can tell whether the sent change
 * is still the newest one. A delayed one-shot save timer calls FlushOutbox. A periodic exchange
 * timer, serialized by a semaphore, runs up to a fixed number of exchange rounds per tick, and
 * failures push out the next attempt through BackOff. Pending maps, known timestamps and target
 * records are shared under _lock, and Start must be called before any periodic exchange happens.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelbeNor.Core.Diagnostics;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

public sealed partial class AccountWatchSync : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reply entries
    /// are deserialized into WatchSyncEntry.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Wire = new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// Because ScheduleSaveLocked ignores calls while a save is already scheduled, a burst of
    /// changes within this delay is written by a single flush.
    /// </summary>
    internal static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan SaveRetryDelay = TimeSpan.FromSeconds(10);
    // Old or third-party Xtream servers have neither the central endpoint nor
    // the provider endpoint. Stop asking them every 20 seconds.
    internal static readonly TimeSpan MissingEndpointBackoff = TimeSpan.FromMinutes(30);
    internal static readonly Uri DefaultCentralEndpoint = new("https://account-sync.example/v1/sync");
    internal static readonly TimeSpan InactiveAccountBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Caps both a server-suggested delay and the exponential delay in BackOff, although jitter is
    /// applied after the cap.
    /// </summary>
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);
    internal static readonly string[] Features = ["favorites", "hidden"];
    /// <summary>
    /// ReadTarget returns this when no target file exists, so a fresh install counts the provider
    /// as the already-recorded target and SeedFor skips it.
    /// </summary>
    private const string ProviderTarget = "provider";
    private const string CentralTargetPrefix = "central:";
    internal const int BatchSize = 100;
    /// <summary>
    /// ExchangeAsync runs at most this many ExchangeOnceAsync rounds per call, even if more pending
    /// work remains.
    /// </summary>
    internal const int MaxBatchesPerExchange = 20;
    // Keep account-wide sync bounded even if a compromised or alternate
    // provider returns an enormous array or decoder expansion.
    internal const int MaxReplyBytes = 16 * 1024 * 1024;
    /// <summary>
    /// 100 × 170 = 17,000 entries; ParseReply rejects a larger reply outright instead of truncating
    /// it.
    /// </summary>
    internal const int MaxReplyEntries = BatchSize * 170;

    readonly OriginCooldowns _cooldowns;
    readonly Func<DateTimeOffset> _now = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Set by BackOff to the current time plus the chosen delay.
    /// </summary>
    DateTimeOffset _pausedUntil;
    /// <summary>
    /// Capped at 16 in BackOff so the exponent stays bounded.
    /// </summary>
    int _failures;
    private readonly WatchProgressStore _store;
    private readonly ILibrarySyncSource _library;
    private readonly string _libraryPath;
    private readonly string _libraryStatePath;
    private readonly Dictionary<string, LibrarySyncEntry> _libraryPending;
    private readonly Dictionary<string, long> _libraryKnown;
    private readonly LibraryTargets _libraryTargets;
    private bool _libraryDirty;
    private bool _advertisedThisSession;
    private readonly Credentials _credentials;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;
    private readonly object _lock = new();
    private readonly object _writeLock = new();
    /// <summary>
    /// Holds only the newest unsent change per key; a later change for the same key replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, WatchSyncEntry> _pending = [];
    /// <summary>
    /// Last UpdatedAt issued per key, used to force every new change to carry a strictly larger
    /// stamp than the previous one.
    /// </summary>
    private readonly Dictionary<string, long> _known = [];
    private bool _unsupported;
    private bool _dirty;
    private bool _saveScheduled;
    private bool _disposed;
    private bool _merged;
    private long _cursor;
    /// <summary>
    /// Entries here are merged into the store by MergeDeferredLocked only after their key is
    /// acknowledged.
    /// </summary>
    private readonly Dictionary<string, WatchSyncEntry> _deferred = [];
    private readonly Uri? _central;
    private readonly string _centralKey;
    private bool _useCentral;
    private readonly string _targetPath;
    private string? _savedTarget;
    private string? _seededTarget;
    /// <summary>
    /// Records the stamp each entry had when SeedFor queued it.
    /// </summary>
    private readonly Dictionary<string, long> _seeded = [];
    public event Action<IReadOnlyList<WatchSyncEntry>>? Merged;
    public event Action<IReadOnlyList<LibrarySyncEntry>>? LibraryMerged;
    public event Action? Reached;
    private readonly System.Threading.Timer _timer;
    private readonly System.Threading.Timer _saveTimer;

    /// <summary>
    /// The first exchange runs immediately, then one runs every 20 seconds; before Start, nothing
    /// exchanges on its own.
    /// </summary>
    public void Start() => _timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(20));
    /// <summary>
    /// A removed entry reads back as null, which ToChange turns into a deletion.
    /// </summary>
    private void Changed(string key) => Queue(key, _store.Get(key));

    /// <summary>
    /// Accepts only keys of the form kind:id, where kind is movie, episode or live and id is a
    /// positive int without '@'. For example, "episode:42" gives Kind episode and Id 42, while
    /// "movie:0", "series:5" and "movie:5@x" give null. A null entry yields Deleted with the
    /// current time and empty fields, and negative positions or durations are clamped to 0.
    /// </summary>
    internal static WatchSyncEntry? ToChange(string key, ProgressEntry? entry)
    {
        var parts = key.Split(':');
        if (key.Contains('@') || parts.Length != 2
            || parts[0] is not ("movie" or "episode" or "live")
            || !int.TryParse(parts[1], out var id) || id <= 0) return null;
        var change = new WatchSyncEntry
        {
            Kind = parts[0], Id = id, Deleted = entry is null,
            UpdatedAt = entry?.UpdatedAt.ToUnixTimeMilliseconds() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            PositionMs = Math.Max(0, entry?.PositionMs ?? 0),
            DurationMs = Math.Max(0, entry?.DurationMs ?? 0),
            Completed = entry?.IsFinished ?? false, Title = entry?.Title ?? "",
            Subtitle = entry?.Subtitle ?? "", ImageUrl = entry?.ImageUrl ?? "",
            Extension = entry?.Extension ?? "", SeriesId = entry?.SeriesId ?? 0, Hidden = entry?.Hidden ?? false
        };
        // For episodes, the entry's Title is sent as the series name, and season and episode come
        // from the Subtitle only when EpisodeLabels can parse it.
        if (entry is not null && change.Kind == "episode")
        {
            change.SeriesName = entry.Title ?? "";
            if (EpisodeLabels.SeasonAndEpisode(entry.Subtitle) is { } se)
                (change.Season, change.Episode) = se;
        }
        return change;
    }

    /// <summary>
    /// If known is 1000 and the change also carries 1000, it is sent as 1001. This keeps a change
    /// queued during an exchange distinguishable from the one in flight, which Acknowledge relies
    /// on. Passing save as false queues the change without scheduling a save.
    /// </summary>
    private void Queue(string key, ProgressEntry? entry, bool save = true)
    {
        var change = ToChange(key, entry);
        if (change is null) return;
        lock (_lock)
        {
            if (_known.TryGetValue(key, out var known) && change.UpdatedAt <= known)
                change.UpdatedAt = known + 1;
            _known[key] = change.UpdatedAt;
            _pending[key] = change;
            if (save) MarkDirtyLocked(SaveDelay);
        }
    }

    /// <summary>
    /// Queues every valid local entry once when syncing to a target other than the recorded one, so
    /// the new target receives the full local history. Keys already pending keep their newer
    /// change, and _known is only ever raised here.
    /// </summary>
    private void SeedFor(string target)
    {
        if (_store is null) return;
        // A read error yields null, so the next call tries the read again; null also never equals
        // a target, so seeding proceeds.
        _savedTarget ??= ReadTarget(_targetPath);
        if (_savedTarget == target || _seededTarget == target) return;
        _seededTarget = target;
        var local = _store.Entries();
        lock (_lock)
        {
            foreach (var entry in local)
            {
                if (_pending.ContainsKey(entry.Key)) continue;
                var change = ToChange(entry.Key, entry);
                if (change is null) continue;
                if (!_known.TryGetValue(entry.Key, out var known) || change.UpdatedAt > known)
                    _known[entry.Key] = change.UpdatedAt;
                _pending[entry.Key] = change;
                _seeded[entry.Key] = change.UpdatedAt;
            }
            MarkDirtyLocked(SaveDelay);
        }
    }

    private static string? ReadTarget(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ProviderTarget; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns false after logging, leaving callers to decide whether to retry.
    /// </summary>
    private bool SaveTarget(string target)
    {
        try { File.WriteAllText(_targetPath, target); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn("sync", $"Could not record the viewing-sync target: {error.GetType().Name}");
            return false;
        }
    }

    private void MarkDirtyLocked(TimeSpan delay)
    {
        _dirty = true;
        ScheduleSaveLocked(delay);
    }

    private void MarkLibraryDirtyLocked(TimeSpan delay)
    {
        _libraryDirty = true;
        ScheduleSaveLocked(delay);
    }

    /// <summary>
    /// The timer is one-shot, and an already scheduled save is not pushed later. If the timer is
    /// already disposed, the flag is cleared again, and after Dispose nothing is scheduled.
    /// </summary>
    private void ScheduleSaveLocked(TimeSpan delay)
    {
        if (_saveScheduled || _disposed) return;
        _saveScheduled = true;
        try { _saveTimer.Change(delay, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { _saveScheduled = false; }
    }

    private void OnSaveTimer(object? _) => FlushOutbox();

    /// <summary>
    /// The task is discarded; overlapping ticks are dropped by the zero-wait gate check in
    /// ExchangeAsync.
    /// </summary>
    private void OnExchangeTimer(object? state) => _ = ExchangeAsync();

    /// <summary>
    /// This may exchange nothing if another exchange is running, because ExchangeAsync does not
    /// wait for the gate.
    /// </summary>
    public Task FlushAsync() => Task.Run(async () =>
    {
        FlushOutbox();
        await ExchangeAsync();
    });

    /// <summary>
    /// Taking and releasing the gate first waits for a running exchange to finish, so the exchange
    /// that follows is less likely to be skipped.
    /// </summary>
    public Task FlushNowAsync() => Task.Run(async () =>
    {
        FlushOutbox();
        if (_stop.IsCancellationRequested) return;
        await _gate.WaitAsync(_stop.Token);
        _gate.Release();
        await ExchangeAsync();
    });

    /// <summary>
    /// Timeouts and errors are swallowed, and Dispose runs in every case. WaitAsync only stops
    /// waiting; the flush itself ends through Dispose cancelling _stop.
    /// </summary>
    public async Task FinishAsync(TimeSpan wait)
    {
        try { await FlushNowAsync().WaitAsync(wait); }
        catch (Exception) { }
        finally { Dispose(); }
    }

    // The timer is Change()d with a finite interval, which can queue
    // overlapping callbacks. Never allow them to issue concurrent posts with
    // the same cursor, where the slower older reply could win.
    public async Task ExchangeAsync()
    {
        // WaitAsync(0) returns false at once when another exchange holds the gate, so overlapping
        // calls return instead of queuing.
        if (_unsupported || _stop.IsCancellationRequested || !await _gate.WaitAsync(0)) return;
        try
        {
            // Continues only while ExchangeOnceAsync reports true.
            for (var batch = 0; batch < MaxBatchesPerExchange; batch++)
            {
                if (!await ExchangeOnceAsync()) break;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null unless the root is an object with version 1 and an entries array, and a missing
    /// or non-integer cursor becomes 0. Only the favorites and hidden features are kept. An entry
    /// without a kind is treated as movie, viewing entries that fail to deserialize are dropped,
    /// and other kinds go to LibrarySyncEntry.FromWire. Malformed JSON makes JsonDocument.Parse
    /// throw out of this method.
    /// </summary>
    private static ParsedReply? ParseReply(byte[] body)
    {
        using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(body));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var number) || number != 1) return null;
        if (!root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) return null;
        var cursor = root.TryGetProperty("cursor", out var cursorElement)
            && cursorElement.ValueKind == JsonValueKind.Number
            && cursorElement.TryGetInt64(out var cursorValue) ? cursorValue : 0L;
        var features = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty("features", out var offered) && offered.ValueKind == JsonValueKind.Array)
        {
            foreach (var feature in offered.EnumerateArray())
            {
                if (feature.ValueKind == JsonValueKind.String
                    && feature.GetString() is "favorites" or "hidden")
                    features.Add(feature.GetString()!);
            }
        }
        // Checked before enumeration, so an oversized array costs no per-entry work.
        if (entries.GetArrayLength() > MaxReplyEntries) return null;
        var viewing = new List<WatchSyncEntry>();
        var library = new List<LibrarySyncEntry>();
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            var kind = entry.TryGetProperty("kind", out var kindElement)
                && kindElement.ValueKind == JsonValueKind.String ? kindElement.GetString() : "movie";
            if (kind is "movie" or "episode" or "live")
            {
                // Reaching 10,000 viewing entries rejects the whole reply rather than truncating
                // it.
                if (viewing.Count == 10000) return null;
                try
                {
                    if (JsonSerializer.Deserialize<WatchSyncEntry>(entry, Wire) is { } item) viewing.Add(item);
                }
                catch (JsonException) { }
                continue;
            }
            if (LibrarySyncEntry.FromWire(entry) is { } change) library.Add(change);
        }
        return new ParsedReply(cursor, viewing, library, features);
    }

    /// <summary>
    /// Returns a fresh copy, so callers never hold the list stored under the lock.
    /// </summary>
    private IReadOnlySet<string> AdvertisedFeatures(string target)
    {
        if (_library is null) return new HashSet<string>();
        lock (_lock)
        {
            return _libraryTargets.Advertised.TryGetValue(target, out var features)
                ? features.ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();
        }
    }

    /// <summary>
    /// Returns true only when the set differs by count or membership. The set is stored sorted
    /// ordinally, an empty set removes the target, and the file is saved outside the lock.
    /// </summary>
    private bool RecordFeatures(string target, IReadOnlySet<string> features)
    {
        lock (_lock)
        {
            var current = _libraryTargets.Advertised.TryGetValue(target, out var known) ? known : new List<string>();
            if (current.Count == features.Count && current.All(features.Contains)) return false;
            if (features.Count == 0) _libraryTargets.Advertised.Remove(target);
            else _libraryTargets.Advertised[target] = features.OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
        SaveLibraryTargets();
        return true;
    }

    /// <summary>
    /// Seeds each target once, as recorded in Seeded. The library is read outside the lock, and
    /// deleted, invalid or already pending entries are skipped. The target is marked as seeded only
    /// if FlushOutbox succeeds, so a failed write repeats the seed next time.
    /// </summary>
    private void SeedLibrary(string target)
    {
        if (_library is null) return;
        lock (_lock)
        {
            if (_libraryTargets.Seeded.Contains(target)) return;
        }
        var entries = _library.LibraryEntries();
        lock (_lock)
        {
            foreach (var entry in entries)
            {
                if (entry.Deleted || !entry.IsValid || _libraryPending.ContainsKey(entry.Key)) continue;
                if (!_libraryKnown.TryGetValue(entry.Key, out var known) || entry.UpdatedAt > known)
                    _libraryKnown[entry.Key] = entry.UpdatedAt;
                _libraryPending[entry.Key] = entry.Clone();
            }
            // No save is scheduled here because FlushOutbox runs directly below.
            _libraryDirty = true;
        }
        if (!FlushOutbox()) return;
        lock (_lock) _libraryTargets.Seeded.Add(target);
        SaveLibraryTargets();
    }

    /// <summary>
    /// Cloned so that later mutation by the caller cannot alter the queued change, and stamped the
    /// same way as Queue.
    /// </summary>
    public void QueueLibrary(LibrarySyncEntry change)
    {
        if (_library is null || !change.IsValid) return;
        var queued = change.Clone();
        lock (_lock)
        {
            if (_libraryKnown.TryGetValue(queued.Key, out var known)
                && queued.UpdatedAt <= known)
                queued.UpdatedAt = known + 1;
            _libraryKnown[queued.Key] = queued.UpdatedAt;
            _libraryPending[queued.Key] = queued;
            MarkLibraryDirtyLocked(SaveDelay);
        }
    }

    internal IReadOnlyList<LibrarySyncEntry> PendingLibrary()
    {
        lock (_lock) return [.. _libraryPending.Values];
    }

    /// <summary>
    /// Removes only keys whose pending stamp still equals the sent one; a change queued during the
    /// exchange has a larger stamp and stays pending. The returned set is what MergeDeferredLocked
    /// takes.
    /// </summary>
    private HashSet<string> AcknowledgeLibrary(Dictionary<string, LibrarySyncEntry> sent)
    {
        var acknowledged = new HashSet<string>();
        foreach (var (key, value) in sent)
        {
            if (!_libraryPending.TryGetValue(key, out var current)
                || current.UpdatedAt != value.UpdatedAt) continue;
            _libraryPending.Remove(key);
            acknowledged.Add(key);
        }
        return acknowledged;
    }

    /// <summary>
    /// A server-suggested delay is used, capped at 10 minutes. Otherwise the delay is 20 s ×
    /// 2^(failures−1) capped at 600 s, then scaled by 0.8 to 1.2. For example, the first failure
    /// waits 16 to 24 s, the third 64 to 96 s, and the sixth caps at 600 s before jitter, so 480 to
    /// 720 s.
    /// </summary>
    private void BackOff(TimeSpan? asked)
    {
        lock (_lock)
        {
            _failures = Math.Min(_failures + 1, 16);
            var delay = asked is { } suggested
                ? (suggested > MaxBackoff ? MaxBackoff : suggested)
                : TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, 20 * Math.Pow(2, _failures - 1)) * (0.8 + Random.Shared.NextDouble() * 0.4));
            _pausedUntil = _now() + delay;
        }
    }

    /// <summary>
    /// Entries that MergeRemote reports as applied are collected in changed for the caller.
    /// </summary>
    private void MergeDeferredLocked(HashSet<string> acked, List<WatchSyncEntry> changed)
    {
        if (_store is null) return;
        foreach (var key in acked)
            if (_deferred.Remove(key, out var entry)
                && _store.MergeRemote(entry, false, false))
                changed.Add(entry);
    }

    private HashSet<string> Acknowledge(Dictionary<string, WatchSyncEntry> sent)
    {
        var acknowledged = new HashSet<string>();
        foreach (var (key, value) in sent)
        {
            if (!_pending.TryGetValue(key, out var current) || current.UpdatedAt != value.UpdatedAt) continue;
            _pending.Remove(key);
            acknowledged.Add(key);
        }
        return acknowledged;
    }

    internal static string? ServerKey(string server)
    {
        var trimmed = (server ?? "").Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "http://" + trimmed;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return null;
        // Preserve IPv6 literals exactly as .NET recognises their hostname
        // type; do not reparse formatting and strip the brackets yourself.
        // IdnHost keeps native deployment immune to current/prior .NET punycode
        // normalisation mismatches for otherwise identical IDN server URLs.
        var host = (uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost).ToLowerInvariant();
        return uri.IsDefaultPort ? host : $"{host}:{uri.Port}";
    }

    /// <summary>
    /// Returns the same instance when the image URL passes unchanged, and otherwise a clone with
    /// the cleared URL.
    /// </summary>
    private WatchSyncEntry WithoutLogin(WatchSyncEntry entry)
    {
        var safe = CentralImageUrl(entry.ImageUrl, _credentials.Password);
        if (safe == entry.ImageUrl) return entry;
        var copy = entry.Clone();
        copy.ImageUrl = safe;
        return copy;
    }

    internal static string CentralImageUrl(string imageUrl, string password)
    {
        if (string.IsNullOrEmpty(imageUrl)) return "";
        // Third-party server art has account-scoped schemes and userinfo.
        // Only plain HTTP(S) origins may be carried to a different server,
        // and they never may bring embedded credentials.
        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0) return "";
        var query = uri.Query.TrimStart('?');
        if (System.Text.RegularExpressions.Regex.IsMatch(Uri.UnescapeDataString(query),
                "password|token|key", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return "";
        // With no password, only the scheme, userinfo and query checks apply.
        if (string.IsNullOrEmpty(password)) return imageUrl;
        // Compare unescaped, case-sensitive path segments and parameter values
        // so an ordinary word asset path is retained on a different credential.
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString);
        var values = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(pair => pair.Contains('='))
            .Select(pair => Uri.UnescapeDataString(pair[(pair.IndexOf('=') + 1)..]));
        return segments.Concat(values)
            .Contains(password, StringComparer.Ordinal) ? "" : imageUrl;
    }

    // Derive the key from the same normalized URL as the cleartext marker, so
    // upper-case hosts, explicit default ports and an IDN spelling cannot split
    // one account across two server buckets or prevent provider adoption.
    internal static string? AccountKey(string server, string username, string password)
    {
        // Yields null for an unparseable server, or 64 lower-case hex characters of SHA-256 over
        // the version-tagged, newline-joined fields.
        var normalized = ServerKey(server);
        return normalized is null ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"selbenor-sync-v1\n{normalized}\n{username}\n{password}"))).ToLowerInvariant();
    }

    /// <summary>
    /// Unsubscribing first stops new Queue calls, and setting _disposed under the lock blocks
    /// further save scheduling. The final FlushOutbox then writes whatever is pending. Cancelling
    /// _stop afterwards ends running exchanges before the HttpClient is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_store is not null) _store.Changed -= Changed;
        _timer.Dispose();
        lock (_lock) _disposed = true;
        _saveTimer.Dispose();
        FlushOutbox();
        _stop.Cancel();
        _http.Dispose();
    }

    private sealed record ParsedReply(
        long Cursor,
        List<WatchSyncEntry> Viewing,
        List<LibrarySyncEntry> Library,
        IReadOnlySet<string> Features);

    /// <summary>
    /// Per-target state saved by SaveLibraryTargets: the sorted feature list last recorded for each
    /// target, and the targets whose library has already been seeded.
    /// </summary>
    private sealed class LibraryTargets
    {
        public Dictionary<string, List<string>> Advertised { get; set; } = [];
        public HashSet<string> Seeded { get; set; } = [];
    }
}
