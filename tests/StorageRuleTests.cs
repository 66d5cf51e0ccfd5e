/*
 * Checks the watch progress rules and the account sync protocol, mostly through static helpers
 * with traced inputs, plus full runs against the stub server. The full runs swap the sync's HTTP
 * handler: Recording keeps each request body before forwarding it and Offline fails every request,
 * so the tests see exactly what was sent. Stores and sync state live in temporary folders, which
 * lets the offline test restart with its outbox intact.
 */
using System.Text.Json;
using SelbeNor.Core.Storage;
using SelbeNor.Core.Xtream;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The rules of watch progress, the shelf, and the account sync's protocol and merges.</summary>
public sealed class StorageRuleTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// Builds a remote fact with only the fields the merge reads; position and duration default to
    /// zero.
    /// </summary>
    private static WatchSyncEntry Remote(string kind, int id, long at, long position = 0, long duration = 0) =>
        new() { Kind = kind, Id = id, UpdatedAt = at, PositionMs = position, DurationMs = duration };

    [Fact]
    public void ProgressResumesFinishesAndRewatchesByItsThresholds()
    {
        // Under 30 seconds resumes from the start; 3 420 000 of 3 600 000 ms, exactly 95 %, counts
        // as finished and also restarts, while one millisecond earlier is kept.
        Assert.Equal(0, WatchProgressStore.ResumePoint(29_999, 100_000));
        Assert.Equal(0, WatchProgressStore.ResumePoint(3_420_000, 3_600_000));
        Assert.Equal(3_419_999, WatchProgressStore.ResumePoint(3_419_999, 3_600_000));
        // With no duration nothing is finished; 96 of 100 is saved and 94 is not.
        Assert.False(WatchProgressStore.IsFinishedAt(10, 0));
        Assert.True(WatchProgressStore.ShouldSavePosition(96, 100));
        Assert.False(WatchProgressStore.ShouldSavePosition(94, 100));

        using var folder = new TempDir();
        var store = new WatchProgressStore(folder.Path);
        var changes = new List<string>();
        // Changed collects every announced key, so the count shows how many updates were raised.
        store.Changed += changes.Add;
        store.Update("movie:1", 100_000, 100_000);
        // Starting again below the threshold keeps the finished viewing and raises nothing.
        store.Update("movie:1", 5_000, 100_000);
        // The finished position stays and only the first update was announced.
        Assert.Equal(100_000, store.Get("movie:1")!.PositionMs);
        Assert.Single(changes);
        // Hiding returns a stamp later than the viewing, and a later play clears the flag.
        var hidden = store.SetHidden("movie:1")!.Value;
        Assert.True(hidden > store.Get("movie:1")!.WatchedAt);
        store.Update("movie:1", 5_000, 100_000);
        Assert.False(store.Get("movie:1")!.Hidden);
        // Hiding or removing an unknown key reports failure as null or false.
        Assert.Null(store.SetHidden("movie:none"));
        Assert.True(store.Remove("movie:1"));
        Assert.False(store.Remove("movie:1"));
    }

    [Fact]
    public void RemoteFactsMergeByTimeAndShowEpisodesByCode()
    {
        using var folder = new TempDir();
        var store = new WatchProgressStore(folder.Path);
        store.Update("movie:1", 60_000, 600_000);
        var local = store.Get("movie:1")!.UpdatedAt.ToUnixTimeMilliseconds();
        // With timestamps relative to the local update, an older fact loses, an equal one wins,
        // and repeating it changes nothing.
        Assert.False(store.MergeRemote(Remote("movie", 1, local - 1, 90_000, 600_000)));
        Assert.True(store.MergeRemote(Remote("movie", 1, local, 90_000, 600_000)));
        Assert.False(store.MergeRemote(Remote("movie", 1, local, 90_000, 600_000)));
        // A completed fact with no position is stored as 1000 of 1000.
        Assert.True(store.MergeRemote(new WatchSyncEntry { Kind = "movie", Id = 2, UpdatedAt = local, Completed = true }));
        Assert.Equal((1000, 1000), (store.Get("movie:2")!.PositionMs, store.Get("movie:2")!.DurationMs));
        // A later deletion removes the entry; deleting again finds nothing and returns false.
        Assert.True(store.MergeRemote(new WatchSyncEntry { Kind = "movie", Id = 2, UpdatedAt = local + 5, Deleted = true }));
        Assert.Null(store.Get("movie:2"));
        Assert.False(store.MergeRemote(new WatchSyncEntry { Kind = "movie", Id = 2, UpdatedAt = local + 6, Deleted = true }));

        var episode = new WatchSyncEntry { Kind = "episode", Id = 5, SeriesName = "Desert Roads", Title = "Desert Roads - The Well", Season = 2, Episode = 5 };
        // The series name and separator are stripped from the title and the code is built from
        // season 2, episode 5; a subtitle already set wins.
        Assert.Equal(("Desert Roads", "S02E05 · The Well"), WatchProgressStore.DisplayText(episode));
        episode.Subtitle = "S02E05 · Kept";
        Assert.Equal(("Desert Roads", "S02E05 · Kept"), WatchProgressStore.DisplayText(episode));
        // For a movie the series name is ignored and the second part is empty.
        Assert.Equal(("T", ""), WatchProgressStore.DisplayText(new WatchSyncEntry { Kind = "movie", Title = "T", SeriesName = "S" }));
    }

    [Fact]
    public void TheShelfGroupsSeriesAndKeepsRemovedTitlesOff()
    {
        var at = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // Every entry lasts 600 000 ms and is stamped some minutes after one moment, so minutes
        // set the order.
        ProgressEntry Entry(string key, long position, int series = 0, string title = "", int minutes = 0, bool hidden = false) =>
            new(key, position, 600_000, at.AddMinutes(minutes), title, "", "", series, "mp4", hidden, null);
        // A series id gives a series key with the source after @; without one the trimmed,
        // lowercased title is used with an empty source; with neither the key stays as it is.
        Assert.Equal("series:7@tv", ContinueWatching.GroupKey(Entry("episode:1@tv", 0, 7)));
        Assert.Equal("show:desert roads@", ContinueWatching.GroupKey(Entry("episode:1", 0, 0, " Desert Roads ")));
        Assert.Equal("episode:1", ContinueWatching.GroupKey(Entry("episode:1", 0)));

        var entries = new[]
        {
            Entry("episode:1", 100_000, 7, minutes: 1),
            Entry("episode:2", 200_000, 7, minutes: 2),
            Entry("movie:3", 100_000, minutes: 3, hidden: true),
            Entry("movie:4", 600_000, minutes: 4),
            Entry("movie:5", 100_000, minutes: 5),
        };
        // Newest first: series 7's two episodes collapse to the later one, and the hidden movie 3
        // and fully watched movie 4 drop out; the second argument caps the shelf at one.
        Assert.Equal(["movie:5", "episode:2"], ContinueWatching.Pick(entries).Select(pick => pick.Entry.Key));
        Assert.Equal(["movie:5"], ContinueWatching.Pick(entries, 1).Select(pick => pick.Entry.Key));
        // A hidden stamp no older than the entry's update keeps movie 5 off.
        var stamps = new Dictionary<string, DateTimeOffset> { ["movie:5"] = at.AddMinutes(5) };
        Assert.Equal(["episode:2"], ContinueWatching.Pick(entries, hidden: stamps).Select(pick => pick.Entry.Key));

        using var folder = new TempDir();
        var store = new WatchProgressStore(folder.Path);
        store.Describe("episode:10@a", "Show", seriesId: 9);
        store.Describe("episode:11@a", "Show");
        store.Describe("episode:12@b", "Show", seriesId: 9);
        // Series 9 from source a goes, matched by id for episode 10 and by title for 11, while
        // source b stays, so 2 are removed.
        Assert.Equal(2, ContinueWatching.RemoveSeriesFromHistory(store, 9, "a", "show"));
        Assert.Equal(["episode:12@b"], store.Entries().Select(entry => entry.Key));
    }

    [Fact]
    public void OnlyWellFormedViewingKeysAreSyncedAndTheCentralServerNeverSeesTheLogin()
    {
        var entry = new ProgressEntry("episode:42", 100_000, 2_000_000, DateTimeOffset.FromUnixTimeMilliseconds(5_000), "Desert Roads", "S01E02 · The Well", "http://img/p.jpg", 7, "mkv", false, null);
        // The subtitle's code supplies season 1 and episode 2, and the time is the entry's Unix
        // milliseconds.
        var change = AccountWatchSync.ToChange("episode:42", entry)!;
        Assert.Equal(("episode", 42, 5_000L, "Desert Roads", 1, 2), (change.Kind, change.Id, change.UpdatedAt, change.SeriesName, change.Season, change.Episode));
        // Keys with a source after @, a show key and id 0 are not synced; a null entry becomes a
        // deletion.
        Assert.Null(AccountWatchSync.ToChange("episode:42@other", entry));
        Assert.Null(AccountWatchSync.ToChange("show:42", entry));
        Assert.Null(AccountWatchSync.ToChange("movie:0", entry));
        Assert.True(AccountWatchSync.ToChange("live:3", null)!.Deleted);
        Assert.Equal(change.Key, JsonSerializer.Deserialize<WatchSyncEntry>(JsonSerializer.Serialize(change))!.Key);

        // The host is lowercased and port 80 dropped, while 8080 is kept and the path cut; a URL
        // with no host gives null.
        Assert.Equal("example.com", AccountWatchSync.ServerKey("Example.COM:80"));
        Assert.Equal("host:8080", AccountWatchSync.ServerKey("host:8080/path"));
        Assert.Null(AccountWatchSync.ServerKey("http://"));
        // A full URL and a bare host give the same account key, another password gives another,
        // and the key here is 64 lowercase hex digits.
        Assert.Equal(AccountWatchSync.AccountKey("http://Example.com:80/", "u", "p"), AccountWatchSync.AccountKey("example.com", "u", "p"));
        Assert.NotEqual(AccountWatchSync.AccountKey("example.com", "u", "p"), AccountWatchSync.AccountKey("example.com", "u", "q"));
        Assert.Matches("^[0-9a-f]{64}$", AccountWatchSync.AccountKey("example.com", "u", "p"));

        // The image URL is blanked when a path segment equals the secret, for a query like this
        // one, for user info and for a non-HTTP scheme.
        Assert.Equal("", AccountWatchSync.CentralImageUrl("http://tv/images/s3cret/p.jpg", "s3cret"));
        Assert.Equal("", AccountWatchSync.CentralImageUrl("http://tv/p.jpg?monkey=1", "x"));
        Assert.Equal("", AccountWatchSync.CentralImageUrl("http://u:p@tv/p.jpg", "x"));
        Assert.Equal("", AccountWatchSync.CentralImageUrl("file:///p.jpg", "x"));
        // A secret that is only part of a segment, as in word.jpg, leaves the URL and its query
        // intact.
        Assert.Equal("http://tv/art/word.jpg?w=300", AccountWatchSync.CentralImageUrl("http://tv/art/word.jpg?w=300", "word"));
    }

    [Fact]
    public async Task AProviderWithoutSyncHandsOverToTheCentralEndpoint()
    {
        using var folder = new TempDir();
        var credentials = new Credentials(stub.Server.Address, "nosync", "nosync-pass");
        var bodies = new List<string>();
        var store = new WatchProgressStore(folder.Path);
        // Recording forwards to the stub, so the bodies are what the servers received.
        using var sync = new AccountWatchSync(store, null, credentials, folder.Path, new Recording(bodies), new Uri(stub.Server.Address + "/v1/sync"));
        var reached = 0;
        sync.Reached += () => reached++;
        // The image path carries the password, so the central copy must drop it.
        store.Describe("movie:2001", "Night", imageUrl: stub.Server.Address + "/img/nosync-pass/p.jpg");
        store.Update("movie:2001", 50_000, 600_000);
        await sync.FlushNowAsync();

        Assert.Equal(1, reached);
        // Only the first request carries the password; every later body leaves it out.
        Assert.Contains("nosync-pass", bodies[0]);
        Assert.All(bodies.Skip(1), body => Assert.DoesNotContain("nosync-pass", body));
        var central = JsonDocument.Parse(bodies[^1]).RootElement;
        // The central body names the account only by its account key.
        Assert.Equal(AccountWatchSync.AccountKey(credentials.Host, "nosync", "nosync-pass"), central.GetProperty("account").GetString());
        Assert.Equal("", central.GetProperty("entries")[0].GetProperty("imageUrl").GetString());
        // No library source was given, so nothing is pending for the library.
        Assert.Empty(sync.PendingLibrary());
        // What was sent is acknowledged, and the next round has nothing left to send.
        await sync.FlushNowAsync();
        Assert.Equal(0, JsonDocument.Parse(bodies[^1]).RootElement.GetProperty("entries").GetArrayLength());
    }

    [Fact]
    public async Task ChangesMadeOfflineAreKeptUntilTheAccountTakesThem()
    {
        using var desk = new TempDir();
        using var phone = new TempDir();
        var credentials = new Credentials(stub.Server.Address, "demo", "demo-pass");
        var central = new Uri(stub.Server.Address + "/v1/sync");
        var store = new WatchProgressStore(desk.Path);
        // Every request fails, so the change can only be kept in the folder.
        using (var offline = new AccountWatchSync(store, null, credentials, desk.Path, new Offline(), central))
        {
            store.Update("movie:88", 70_000, 600_000);
            await offline.FlushNowAsync();
        }

        // After a restart the outbox is read back and sent.
        using (var online = new AccountWatchSync(new WatchProgressStore(desk.Path), null, credentials, desk.Path, central: central))
            await online.FlushNowAsync();
        // The phone shares only the account with the desk, so the position arrives through the
        // server.
        var other = new WatchProgressStore(phone.Path);
        using var receiving = new AccountWatchSync(other, null, credentials, phone.Path, central: central);
        await receiving.FlushNowAsync();
        Assert.Equal(70_000, other.Get("movie:88")!.PositionMs);
    }

    [Fact]
    public async Task ARefusedAccountIsLeftAloneForAWhile()
    {
        using var folder = new TempDir();
        var bodies = new List<string>();
        var store = new WatchProgressStore(folder.Path);
        using var sync = new AccountWatchSync(store, null, new Credentials(stub.Server.Address, "expired", "expired-pass"), folder.Path, new Recording(bodies), new Uri(stub.Server.Address + "/v1/sync"));
        store.Update("movie:1", 50_000, 600_000);
        // The stub refuses this account and the second flush sends nothing, leaving one body with
        // one entry.
        await sync.FlushNowAsync();
        await sync.FlushNowAsync();
        Assert.Single(bodies);
        Assert.Single(JsonDocument.Parse(bodies[0]).RootElement.GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public void LibraryChangesTravelInTheirWireFormAndMergeByTime()
    {
        var favourite = LibrarySyncEntry.Favorite(ContentType.Series, 9, 100, false, "Show", "http://tv/s3cret/p.jpg", "20", "mkv");
        // The image URL holds the secret as a segment, so the wire form omits imageUrl altogether.
        var wire = JsonSerializer.SerializeToElement(favourite.ToWire("s3cret"));
        Assert.False(wire.TryGetProperty("imageUrl", out _));
        var back = LibrarySyncEntry.FromWire(wire)!;
        Assert.Equal(("favorite:series:9", "Show", "20"), (back.Key, back.Title, back.CategoryId));
        // A deleted favourite carries no title.
        Assert.Equal("", LibrarySyncEntry.Favorite(ContentType.Movie, 9, 100, true, "Show").Title);
        // deleted given as the string "true" is not read as true.
        var hidden = LibrarySyncEntry.FromWire(JsonSerializer.SerializeToElement(new { kind = "hidden", type = "live", category = 42, updatedAt = 5, deleted = "true" }))!;
        Assert.Equal(("hidden:live:42", false), (hidden.Key, hidden.Deleted));
        // A category over 200 characters, a zero update time and an unknown kind each give null.
        Assert.Null(LibrarySyncEntry.FromWire(JsonSerializer.SerializeToElement(new { kind = "hidden", type = "live", category = new string('x', 201), updatedAt = 5 })));
        Assert.Null(LibrarySyncEntry.FromWire(JsonSerializer.SerializeToElement(new { kind = "favorite", type = "movie", id = 1, updatedAt = 0 })));
        Assert.Null(LibrarySyncEntry.FromWire(JsonSerializer.SerializeToElement(new { kind = "rating", type = "movie", id = 1, updatedAt = 5 })));

        // At equal times a remote deletion beats a live local entry and a live remote entry loses
        // to a local deletion; with no local time the remote wins.
        Assert.True(LibraryMerge.RemoteWins(LibrarySyncEntry.Hidden(ContentType.Live, "News", 100, true), 100, false));
        Assert.False(LibraryMerge.RemoteWins(LibrarySyncEntry.Hidden(ContentType.Live, "News", 100, false), 100, true));
        Assert.True(LibraryMerge.RemoteWins(favourite, null, true));
        var catalog = new Library(ContentType.Live, [], [new MediaItem(ContentType.Live, 1, "One", "1", "", "ts", "", 0)], new Dictionary<string, string>());
        // Item 1, already in the catalog, and id 0 are skipped; 3 and 2 come back newest first, 3
        // with the fallback title and 2 with its saved one.
        var missing = LibraryMerge.MissingFavorites(ContentType.Live, "src", catalog,
            [(1, null, 5), (2, new FavoriteDetails { Title = "Two", CategoryId = "4" }, 1), (3, null, 9), (0, null, 10)], "Untitled");
        Assert.Equal([(3, "Untitled", "ts"), (2, "Two", "ts")], missing.Select(item => (item.Id, item.Name, item.Extension)));
        // The category id is prefixed with the source and a tilde.
        Assert.Equal("src~4", missing[1].CategoryId);
        var asked = new HashSet<string>();
        var changes = new[] { LibrarySyncEntry.Favorite(ContentType.Live, 2, 5, false), LibrarySyncEntry.Favorite(ContentType.Live, 1, 5, false) };
        // Favourite 2 is missing, so the live section is reported once; asked remembers it and the
        // repeat reports nothing.
        Assert.Equal([ContentType.Live], LibraryMerge.SectionsLacking(changes, _ => catalog, asked));
        Assert.Empty(LibraryMerge.SectionsLacking(changes, _ => catalog, asked));

        // The category is the last tilde-separated part, 7.
        var details = FavoriteDetails.Of(new MediaItem(ContentType.Movie, 1, "T", "a~b~7", "http://i", "mp4", "", 0));
        Assert.Equal("7", details.CategoryId);
        // Take is false when the change brings nothing new and true when the title differs; the
        // image stays when the change has none.
        Assert.False(details.Take(LibrarySyncEntry.Favorite(ContentType.Movie, 1, 5, false, "", "", "7")));
        Assert.True(details.Take(LibrarySyncEntry.Favorite(ContentType.Movie, 1, 5, false, "New")));
        Assert.Equal(("New", "http://i"), (details.Title, details.ImageUrl));
    }

    /// <summary>A network that is down.</summary>
    private sealed class Offline : HttpMessageHandler
    {
        /// <summary>
        /// Fails every request as a dropped network would.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("offline");
    }

    /// <summary>Keeps each request body, then sends it on.</summary>
    private sealed class Recording(List<string> bodies) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Reading the body buffers it, so the inner handler still sends the same content.
            bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            return await base.SendAsync(request, ct);
        }
    }
}
