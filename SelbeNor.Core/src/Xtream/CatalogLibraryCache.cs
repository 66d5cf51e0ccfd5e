/*
 * Keeps one catalogue per content section for the signed-in account. It downloads each section
 * through the client on first request and serves the held copy afterwards. When several
 * connections are combined, each one's catalogue is fetched, stripped of its hidden categories and
 * merged; otherwise the active connection's download is used as is. All shared state is guarded by
 * one lock. Concurrent callers share the in-flight task of a load or refresh, and Clear swaps the
 * session token so work started before sign-out is cancelled and its results are not stored.
 */
using SelbeNor.Core.Diagnostics;

namespace SelbeNor.Core.Xtream;

/// <summary>
/// Downloads each catalogue section of a signed-in account at most once and keeps it for the rest
/// of the session.
/// </summary>
public class CatalogLibraryCache
{
    private readonly XtreamClient _client;
    /// <summary>
    /// Read at the start of each load and refresh; a null result means nobody is signed in, and the
    /// call throws InvalidOperationException.
    /// </summary>
    private readonly Func<Credentials?> _credentials;
    /// <summary>
    /// Consulted per load; only a list of more than one source leads to fetching other connections.
    /// </summary>
    private readonly Func<IReadOnlyList<CatalogSource>>? _combined;
    /// <summary>
    /// When null, nothing is hidden and each part is shown whole.
    /// </summary>
    private readonly Func<Credentials, ContentType, IReadOnlySet<string>>? _hidden;
    /// <summary>
    /// One entry per section, read and written only under _gate.
    /// </summary>
    private readonly Dictionary<ContentType, Entry> _entries = [];
    private readonly object _gate = new();
    /// <summary>
    /// Set by RefreshAllAsync and captured by every load started afterwards, so a failed session
    /// validation also fails those loads; null after Clear.
    /// </summary>
    private Task? _authorization;
    private Task<CatalogRefreshResult>? _refresh;
    /// <summary>
    /// Each load and refresh captures this token at start; Clear replaces the source so earlier
    /// work is cancelled without affecting later work.
    /// </summary>
    private CancellationTokenSource _session = new();

    /// <param name="combined">The connections whose catalogue is shown together with the active
    /// one's. One or no source is a single connection and the catalogue is the server's own.</param>
    /// <param name="hidden">Which whole categories the user has hidden for a connection and
    /// section.</param>
    public CatalogLibraryCache(
        XtreamClient client,
        Func<Credentials?> credentials,
        Func<IReadOnlyList<CatalogSource>>? combined = null,
        Func<Credentials, ContentType, IReadOnlySet<string>>? hidden = null)
    {
        _client = client;
        _credentials = credentials;
        _combined = combined;
        _hidden = hidden;
    }

    /// <summary>
    /// Entry identity marks a generation: Clear removes entries, so a load that finishes afterwards
    /// finds a different or missing entry and its result is not stored.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>The catalogue as it is shown, built from <see cref="Parts"/>.</summary>
        public Library? Snapshot;
        /// <summary>
        /// The in-flight load that GetAsync callers join; reset by LoadAsync's finally only while
        /// it is still that load's task.
        /// </summary>
        public Task<Library>? Loading;

        /// <summary>What the snapshot is built from: each connection's own catalogue, with the
        /// connection it belongs to, kept so it can be rebuilt. Null until the section has been
        /// loaded.</summary>
        public IReadOnlyList<(CatalogSource Source, Library Library)>? Parts;
    }

    /// <summary>Which connection each catalogue of the held one belongs to. Empty until the
    /// catalogue has been loaded.</summary>
    public IReadOnlyList<(CatalogSource Source, Library Library)> SourcesOf(ContentType type)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(type, out var entry) && entry.Parts is not null
                ? entry.Parts
                : [];
        }
    }

    /// <summary>
    /// Rebuilds every held catalogue from the parts it was loaded from, so the hidden categories
    /// are applied again without downloading anything.
    /// </summary>
    public void Reapply()
    {
        List<(ContentType Type, Entry Entry, IReadOnlyList<(CatalogSource Source, Library Library)> Parts)> held;
        lock (_gate)
        {
            // Parts are copied under the lock and composed outside it, so filtering and merging
            // never hold the gate.
            held = _entries
                .Where(pair => pair.Value.Parts is not null)
                .Select(pair => (pair.Key, pair.Value, pair.Value.Parts!))
                .ToList();
        }

        foreach (var (type, entry, parts) in held)
        {
            var rebuilt = Compose(type, parts);
            lock (_gate)
            {
                // The rebuild is stored only if neither Clear nor a newer load replaced the entry
                // or its parts in the meantime; otherwise it would overwrite fresher data.
                if (_entries.TryGetValue(type, out var current)
                    && ReferenceEquals(current, entry)
                    && ReferenceEquals(current.Parts, parts))
                {
                    entry.Snapshot = rebuilt;
                }
            }
        }
    }

    /// <summary>
    /// Builds the shown catalogue from its parts, each without its connection's hidden categories.
    /// The active connection alone is shown as it was downloaded; otherwise the parts are merged.
    /// </summary>
    private Library Compose(
        ContentType type,
        IReadOnlyList<(CatalogSource Source, Library Library)> parts)
    {
        // The hidden set is looked up per part with that part's own credentials, so each
        // connection hides its own categories.
        var withHidden = parts
            .Select(part => (part.Source, WithoutHidden(
                part.Library, _hidden?.Invoke(part.Source.Credentials, type))))
            .ToList();
        // A single part with the empty id is the active connection alone and is returned unmerged;
        // two or more parts, even if only one other connection loaded, go through CatalogMerge.
        return withHidden is [({ Id.Length: 0 }, _)]
            ? withHidden[0].Item2
            : CatalogMerge.Merge(type, withHidden);
    }

    /// <summary>The catalogue without the categories the user hid and their items.</summary>
    public static Library WithoutHidden(Library library, IReadOnlySet<string>? hidden)
    {
        // Returns the same instance when nothing would be removed, so no copy is made.
        if (hidden is null or { Count: 0 }
            || !library.Categories.Any(category => hidden.Contains(category.Id)))
        {
            return library;
        }

        var categories = library.Categories.Where(category => !hidden.Contains(category.Id)).ToList();
        // Items are dropped by their CategoryId and names by key, so all three collections stay
        // consistent.
        var items = library.Items.Where(item => !hidden.Contains(item.CategoryId)).ToList();
        var names = library.CategoryNames
            .Where(pair => !hidden.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        return new Library(library.Type, categories, items, names);
    }

    /// <summary>
    /// Returns the section, loading and holding it the first time. Its categories and its items
    /// are fetched together.
    ///
    /// Concurrent calls share one download; a refresh while one is in flight joins it.
    /// </summary>
    public Task<Library> GetAsync(ContentType type, bool refresh = false)
    {
        Entry entry;
        Credentials credentials;
        IReadOnlyList<CatalogSource>? together;
        TaskCompletionSource<Library> completion;
        lock (_gate)
        {
            // The entry is created before the sign-in check, so a throw below leaves an empty
            // entry that SourcesOf and Peek treat as not loaded.
            if (!_entries.TryGetValue(type, out entry!))
            {
                _entries[type] = entry = new Entry();
            }

            // A refresh skips the held snapshot but still joins a load already in flight instead
            // of starting a second one.
            if (!refresh && entry.Snapshot is not null)
            {
                return Task.FromResult(entry.Snapshot);
            }

            if (entry.Loading is { IsCompleted: false } loading)
            {
                return loading;
            }

            // Thrown synchronously from GetAsync, not through the returned task.
            credentials = _credentials() ?? throw new InvalidOperationException("Not signed in.");
            var all = _combined?.Invoke();
            // One or zero combined sources become an empty list, so only the active connection is
            // fetched.
            together = all is { Count: > 1 } ? all : [];
            completion = new TaskCompletionSource<Library>(TaskCreationOptions.RunContinuationsAsynchronously);
            entry.Loading = completion.Task;
            // The load runs unawaited; its outcome reaches callers only through completion.
            _ = LoadAsync(credentials, together, type, entry, _session.Token, _authorization, completion);
        }

        return completion.Task;
    }

    public Library? Peek(ContentType type)
    {
        lock (_gate)
        {
            // Never starts a download; null when the section was never loaded or after Clear.
            return _entries.TryGetValue(type, out var entry) ? entry.Snapshot : null;
        }
    }

    /// <summary>Whether this section's catalogue is being downloaded right now.</summary>
    public bool IsLoading(ContentType type)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(type, out var entry) && entry.Loading is { IsCompleted: false };
        }
    }

    public Task<CatalogRefreshResult> RefreshAllAsync(bool validateSession = true,
                                                      IProgress<CatalogRefreshProgress>? progress = null)
    {
        Credentials credentials;
        CancellationToken token;
        TaskCompletionSource<CatalogRefreshResult> completion;
        lock (_gate)
        {
            // Overlapping calls share the running refresh, whatever arguments they pass.
            if (_refresh is { IsCompleted: false } running)
            {
                return running;
            }

            credentials = _credentials() ?? throw new InvalidOperationException("Not signed in.");
            token = _session.Token;
            // Validation starts immediately and runs alongside the downloads; with validateSession
            // false the loads do not wait at all.
            _authorization = validateSession ? ValidateAsync(credentials, token) : Task.CompletedTask;
            completion = new TaskCompletionSource<CatalogRefreshResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _refresh = completion.Task;
            _ = RefreshAsync(token, progress, completion);
        }

        return completion.Task;
    }

    /// <summary>Drops everything held and cancels in-flight loads - sign-out.</summary>
    public void Clear()
    {
        CancellationTokenSource session;
        lock (_gate)
        {
            // The session is swapped under the lock but cancelled outside it, so cancellation
            // callbacks never run while the gate is held.
            session = _session;
            _session = new CancellationTokenSource();
            _entries.Clear();
            _authorization = null;
            _refresh = null;
        }

        session.Cancel();
        session.Dispose();
    }

    private async Task ValidateAsync(Credentials credentials, CancellationToken token)
    {
        var account = await _client.AuthenticateAsync(credentials, token).ConfigureAwait(false);
        if (account.Authenticated)
        {
            return;
        }

        // A failed sign-in is classified at the current time: subscription problems carry the
        // account and state, any other failure reports a revoked session.
        var state = AccountStatusRules.Classify(account, DateTimeOffset.UtcNow);
        throw AccountStatusRules.IsSubscriptionProblem(state)
            ? new XtreamException(account, state)
            : new XtreamException(XtreamClient.SessionRevokedMessage);
    }

    private async Task RefreshAsync(CancellationToken token,
                                    IProgress<CatalogRefreshProgress>? progress,
                                    TaskCompletionSource<CatalogRefreshResult> completion)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new CatalogRefreshProgress(0, null));
            var completed = 0;
            // ToArray starts every section's GetAsync before any is awaited, so all sections
            // download concurrently.
            var results = await Task.WhenAll(Enum.GetValues<ContentType>()
                .Select(type => (type, task: GetAsync(type, refresh: true)))
                .ToArray()
                .Select(async request =>
                {
                    var type = request.type;
                    try
                    {
                        // Only XtreamException is recorded per section; any other exception fails
                        // the whole refresh through WhenAll.
                        await request.task.ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // Sections finish concurrently, so the counter is bumped atomically;
                        // reports run from 1 up after the initial 0 with no section.
                        progress?.Report(new CatalogRefreshProgress(Interlocked.Increment(ref completed), type));
                        return (Type: type, Error: (string?)null, Arabic: (string?)null);
                    }
                    catch (XtreamException error)
                    {
                        token.ThrowIfCancellationRequested();
                        progress?.Report(new CatalogRefreshProgress(Interlocked.Increment(ref completed), type));
                        return (Type: type, Error: error.Message, Arabic: XtreamClient.DescribeArabic(error));
                    }
                })).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var errors = results.Where(result => result.Error is not null)
                .ToDictionary(result => result.Type, result => result.Error!);
            // When no Arabic description exists, the English message is used for that section.
            var arabicErrors = results.Where(result => result.Error is not null)
                .ToDictionary(result => result.Type, result => result.Arabic ?? result.Error!);
            completion.TrySetResult(new CatalogRefreshResult(3 - errors.Count, errors, arabicErrors));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            completion.TrySetCanceled(token);
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
        }
    }

    private async Task LoadAsync(Credentials credentials, IReadOnlyList<CatalogSource> together, ContentType type,
                                 Entry entry, CancellationToken token, Task? authorization,
                                 TaskCompletionSource<Library> completion)
    {
        try
        {
            // Every connection used together is read at the same time as this one.
            var others = together
                // The active connection has the empty id and is fetched below.
                .Where(source => source.Id.Length > 0)
                .Select(source => LoadOtherAsync(source, type, token))
                .ToArray();
            // Other connections are started before waiting for validation, so they download in
            // parallel with it; only the active fetch waits.
            if (authorization is not null)
            {
                await authorization.ConfigureAwait(false);
            }

            token.ThrowIfCancellationRequested();
            var library = await FetchAsync(credentials, type, token).ConfigureAwait(false);
            // The active part always gets the empty id, its label taken from the empty-id combined
            // entry or empty when there is none.
            var parts = new List<(CatalogSource, Library)>
            {
                (new CatalogSource("", together.FirstOrDefault(source => source.Id.Length == 0)?.Label ?? "",
                                   credentials), library),
            };
            if (others.Length > 0)
            {
                // LoadOtherAsync turns failures into a null library, so one broken connection is
                // skipped rather than failing the section.
                var loaded = await Task.WhenAll(others).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                parts.AddRange(loaded.Where(part => part.Library is not null)
                    .Select(part => (part.Source, part.Library!)));
            }

            var merged = Compose(type, parts);
            lock (_gate)
            {
                // Throwing here after Clear cancels the task and keeps a stale result out of the
                // new session.
                token.ThrowIfCancellationRequested();
                if (_entries.TryGetValue(type, out var current) && ReferenceEquals(entry, current))
                {
                    entry.Snapshot = merged;
                    entry.Parts = parts;
                }
            }

            completion.TrySetResult(merged);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            completion.TrySetCanceled(token);
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
        }
        finally
        {
            lock (_gate)
            {
                // Loading is only cleared if it still points at this load, leaving any other task
                // in place.
                if (ReferenceEquals(entry.Loading, completion.Task))
                {
                    entry.Loading = null;
                }
            }
        }
    }

    private async Task<(CatalogSource Source, Library? Library)> LoadOtherAsync(CatalogSource source,
                                                                 ContentType type, CancellationToken token)
    {
        try
        {
            return (source, await FetchAsync(source.Credentials, type, token).ConfigureAwait(false));
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            Log.Warn("catalog", $"{type} from a connection used together was skipped: {error.Message}");
            return (source, null);
        }
    }

    private async Task<Library> FetchAsync(Credentials credentials, ContentType type, CancellationToken token)
    {
        // Both requests are started before awaiting, so categories and items download together; if
        // either fails, WhenAll throws and Result is never read.
        var categoriesTask = _client.GetCategoriesAsync(credentials, type, token);
        var itemsTask = _client.GetItemsAsync(credentials, type, token);
        await Task.WhenAll(categoriesTask, itemsTask).ConfigureAwait(false);

        var categories = categoriesTask.Result;
        var names = new Dictionary<string, string>();
        foreach (var category in categories)
        {
            // TryAdd keeps the first name when the server repeats a category id.
            names.TryAdd(category.Id, category.Name);
        }

        return new Library(type, categories, itemsTask.Result, names);
    }
}
