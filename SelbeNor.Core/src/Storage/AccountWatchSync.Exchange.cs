using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelbeNor.Core.Diagnostics;
using SelbeNor.Core.Networking;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

/// <summary>
/// Carries viewing, favourites and hidden categories between this device and the account: the
/// provider's own sync endpoint when it has one, else the central one, keyed by the account.
/// </summary>
public sealed partial class AccountWatchSync
{
    /// <summary>Where a provider serves sync, under the account's current address.</summary>
    internal const string ProviderPath = "/selbenor/v1/sync";

    /// <param name="store">The viewing kept on this device; its changes are queued as they happen.</param>
    /// <param name="library">The caller's favourites and hidden categories; null syncs viewing only.</param>
    /// <param name="directory">Where the outbox, the cursor and the target are kept.</param>
    /// <param name="central">The central endpoint, for a provider without one of its own.</param>
    /// <param name="cooldowns">Shared with the account's client, so one refusal holds for the whole origin.</param>
    public AccountWatchSync(WatchProgressStore store, ILibrarySyncSource? library, Credentials credentials,
        string directory, HttpMessageHandler? handler = null, Uri? central = null, OriginCooldowns? cooldowns = null)
    {
        _store = store;
        _library = library!;
        _credentials = credentials;
        _cooldowns = cooldowns ?? new OriginCooldowns();
        _central = central ?? DefaultCentralEndpoint;
        // An account whose server cannot be read has nothing to be keyed by, and is never synced.
        var key = AccountKey(credentials.Host, credentials.Username, credentials.Password);
        _unsupported = key is null;
        _centralKey = key ?? "";
        // The files are named by the account, so accounts sharing a directory keep apart.
        var name = "sync-" + (key is null ? "none" : key[..16]);
        _path = Path.Combine(directory, name + ".json");
        _libraryPath = Path.Combine(directory, name + "-library.json");
        _libraryStatePath = Path.Combine(directory, name + "-library-state.json");
        _targetPath = Path.Combine(directory, name + "-target");
        // The reply is bounded whole, after any decompression.
        _http = new HttpClient(handler is null ? NetworkRuntime.CreateHandler() : NetworkRuntime.WrapHandler(handler), disposeHandler: true)
        { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = MaxReplyBytes };

        var outbox = JsonFile.Read<Outbox>(_path) ?? new Outbox();
        _cursor = outbox.Cursor;
        foreach (var entry in outbox.Entries ?? [])
        {
            _pending[entry.Key] = entry;
            _known[entry.Key] = entry.UpdatedAt;
        }
        _libraryPending = new Dictionary<string, LibrarySyncEntry>();
        _libraryKnown = new Dictionary<string, long>();
        foreach (var entry in JsonFile.Read<List<LibrarySyncEntry>>(_libraryPath) ?? [])
        {
            if (!entry.IsValid) continue;
            _libraryPending[entry.Key] = entry;
            _libraryKnown[entry.Key] = entry.UpdatedAt;
        }
        _libraryTargets = JsonFile.Read<LibraryTargets>(_libraryStatePath) ?? new LibraryTargets();

        _timer = new System.Threading.Timer(OnExchangeTimer, null, Timeout.Infinite, Timeout.Infinite);
        _saveTimer = new System.Threading.Timer(OnSaveTimer, null, Timeout.Infinite, Timeout.Infinite);
        if (_store is not null) _store.Changed += Changed;
    }

    /// <summary>
    /// One round: posts a batch of pending changes with the cursor, takes in what the account holds
    /// newer than it, and acknowledges what the server took. Returns whether another round has work.
    /// </summary>
    private async Task<bool> ExchangeOnceAsync()
    {
        if (_now() < _pausedUntil) return false;
        var target = _useCentral ? CentralTargetPrefix + _centralKey : ProviderTarget;
        var uri = _useCentral ? _central! : new Uri(AccountAddresses.Shared.BaseFor(_credentials) + ProviderPath);
        if (_cooldowns.Remaining(uri) > TimeSpan.Zero) return false;

        SeedFor(target);
        // Favourites and hidden categories go only where this session heard the target offer them.
        var features = _advertisedThisSession ? AdvertisedFeatures(target) : new HashSet<string>();
        if (features.Count > 0) SeedLibrary(target);

        Dictionary<string, WatchSyncEntry> sent;
        Dictionary<string, LibrarySyncEntry> sentLibrary;
        long cursor;
        lock (_lock)
        {
            sent = _pending.Take(BatchSize).ToDictionary(pair => pair.Key, pair => pair.Value);
            sentLibrary = _libraryPending.Where(pair => features.Contains(FeatureOf(pair.Value)))
                .Take(BatchSize).ToDictionary(pair => pair.Key, pair => pair.Value);
            cursor = _cursor;
        }

        // The central server never receives the password, nor an image address that carries it.
        var entries = new List<object>();
        entries.AddRange(sent.Values.Select(entry => _useCentral ? WithoutLogin(entry) : entry));
        entries.AddRange(sentLibrary.Values.Select(entry => entry.ToWire(_credentials.Password)));
        var body = new Dictionary<string, object?>
        {
            ["version"] = 1, ["cursor"] = cursor, ["features"] = Features, ["entries"] = entries,
        };
        if (_useCentral) body["account"] = _centralKey;
        else (body["username"], body["password"]) = (_credentials.Username, _credentials.Password);

        ParsedReply? reply;
        try
        {
            using var response = await _http.PostAsJsonAsync(uri, body, Wire, _stop.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                BackOff(_cooldowns.Limit(uri, response.Headers.RetryAfter));
                return false;
            }
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
            {
                // A provider without the endpoint hands over to the central one at once.
                if (!_useCentral && _central is not null)
                {
                    _useCentral = true;
                    return true;
                }
                // Set directly: BackOff would cap it at MaxBackoff.
                lock (_lock) _pausedUntil = _now() + MissingEndpointBackoff;
                return false;
            }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                BackOff(InactiveAccountBackoff);
                return false;
            }
            if (!response.IsSuccessStatusCode)
            {
                BackOff(null);
                return false;
            }
            reply = ParseReply(await response.Content.ReadAsByteArrayAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or OperationCanceledException)
        {
            if (_stop.IsCancellationRequested) return false;
            Log.Warn("sync", $"Viewing sync did not get through: {error.GetType().Name}");
            BackOff(null);
            return false;
        }
        if (reply is null)
        {
            BackOff(null);
            return false;
        }

        var changed = new List<WatchSyncEntry>();
        lock (_lock)
        {
            _failures = 0;
            var acked = Acknowledge(sent);
            foreach (var key in acked) _seeded.Remove(key);
            if (acked.Count > 0 || reply.Cursor != _cursor) MarkDirtyLocked(SaveDelay);
            if (AcknowledgeLibrary(sentLibrary).Count > 0) MarkLibraryDirtyLocked(SaveDelay);
            _cursor = reply.Cursor;
            foreach (var remote in reply.Viewing)
            {
                // A local change still on its way wins until the server has taken it; a pending
                // entry that only seeding queued is no such change.
                if (_pending.TryGetValue(remote.Key, out var local)
                    && !(_seeded.TryGetValue(remote.Key, out var seededAt) && seededAt == local.UpdatedAt))
                {
                    if (!_deferred.TryGetValue(remote.Key, out var held) || remote.UpdatedAt >= held.UpdatedAt)
                        _deferred[remote.Key] = remote;
                }
                else if (_store is not null && _store.MergeRemote(remote, false, false)) changed.Add(remote);
            }
            MergeDeferredLocked(acked, changed);
            _merged |= changed.Count > 0;
            foreach (var remote in reply.Library)
                if (!_libraryKnown.TryGetValue(remote.Key, out var known) || remote.UpdatedAt > known)
                    _libraryKnown[remote.Key] = remote.UpdatedAt;
        }
        if (_merged && _store is not null)
        {
            // Merged untrimmed above, so the store is trimmed once for the whole reply.
            _merged = false;
            _store.Trim();
            try { _store.Save(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Warn("sync", $"Could not save the merged viewing: {error.GetType().Name}");
            }
        }

        if (RecordFeatures(target, reply.Features) && reply.Features.Count > 0) SeedLibrary(target);
        _advertisedThisSession = true;
        // The target is recorded only once the outbox seeded for it was written.
        if (_savedTarget != target && FlushOutbox() && SaveTarget(target)) _savedTarget = target;

        if (changed.Count > 0) Merged?.Invoke(changed);
        if (reply.Library.Count > 0) LibraryMerged?.Invoke(reply.Library);
        Reached?.Invoke();
        lock (_lock)
            return _pending.Count > 0 || _libraryPending.Values.Any(entry => reply.Features.Contains(FeatureOf(entry)));
    }

    /// <summary>The feature a target must offer to be sent this library change.</summary>
    private static string FeatureOf(LibrarySyncEntry entry) =>
        entry.Kind == LibrarySyncEntry.FavoriteKind ? "favorites" : "hidden";

    /// <summary>
    /// Writes the pending changes and the cursor, when they changed, through a temporary file.
    /// A failed write keeps them marked and tries again later.
    /// </summary>
    private bool FlushOutbox()
    {
        lock (_writeLock)
        {
            Outbox? viewing = null;
            List<LibrarySyncEntry>? library = null;
            lock (_lock)
            {
                _saveScheduled = false;
                if (_dirty) viewing = new Outbox { Cursor = _cursor, Entries = [.. _pending.Values] };
                if (_libraryDirty) library = [.. _libraryPending.Values];
                _dirty = _libraryDirty = false;
            }
            try
            {
                if (viewing is not null) JsonFile.Write(_path, viewing);
                if (library is not null) JsonFile.Write(_libraryPath, library);
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Warn("sync", $"Could not save the viewing-sync outbox: {error.GetType().Name}");
                lock (_lock)
                {
                    _dirty |= viewing is not null;
                    _libraryDirty |= library is not null;
                    ScheduleSaveLocked(SaveRetryDelay);
                }
                return false;
            }
        }
    }

    private void SaveLibraryTargets()
    {
        lock (_writeLock)
        {
            LibraryTargets snapshot;
            lock (_lock)
            {
                snapshot = new LibraryTargets
                {
                    Advertised = _libraryTargets.Advertised.ToDictionary(pair => pair.Key, pair => pair.Value.ToList()),
                    Seeded = [.. _libraryTargets.Seeded],
                };
            }
            try { JsonFile.Write(_libraryStatePath, snapshot); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Warn("sync", $"Could not save the library-sync state: {error.GetType().Name}");
            }
        }
    }

    private sealed class Outbox
    {
        public long Cursor { get; set; }
        public List<WatchSyncEntry> Entries { get; set; } = [];
    }
}
