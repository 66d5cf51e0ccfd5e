/*
 * Exercises storage end to end with real folders and the stub server from the shared fixture.
 * Progress written by one store is read back by a new store on the same folder; sync runs two
 * stores in separate folders that share only the login and the central endpoint; and the data
 * folder test covers migration, cache trimming and JSON files. Each test makes its own temporary
 * folders, so nothing carries between tests.
 */
using SelbeNor.Core.Storage;
using SelbeNor.Core.Xtream;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>Watch progress, its sync with the account, and the data folder's upkeep.</summary>
public sealed class StorageJobTests(StubFixture stub) : IClassFixture<StubFixture>
{
    [Fact]
    public void ProgressIsKeptAndTheShelfOffersWhatToContinue()
    {
        using var folder = new TempDir();
        var store = new WatchProgressStore(folder.Path);
        // The movie stops at a tenth of its length, while the episode is reported at its full
        // length and counts as finished.
        store.Update("movie:2001", 60_000, 600_000);
        store.Describe("episode:4001", "Desert Roads", "S01E01 · Arrival", seriesId: 3001);
        store.Update("episode:4001", 2_700_000, 2_700_000);
        // Only what is saved reaches the reopened store.
        store.Save();

        var reopened = new WatchProgressStore(folder.Path);
        Assert.Equal(60_000, reopened.ResumePositionMs("movie:2001"));
        var next = new Episode(4002, 1, 2, "The Well", "mkv", "", "", 2640);
        // The finished episode stays on the shelf because the delegate supplies a next episode, so
        // both titles appear.
        var shelf = ContinueWatching.Pick(reopened.Entries(), nextEpisode: _ => next);
        Assert.Equal(2, shelf.Count);
        Assert.Same(next, shelf.Single(pick => pick.Entry.Key == "episode:4001").Next);

        // Taking the series off the shelf keeps it off until it is played again.
        ContinueWatching.Remove(reopened, reopened.Get("episode:4001")!);
        // Removal leaves a hidden stamp the store keeps, and Pick given those stamps leaves the
        // episode off.
        Assert.Equal(["movie:2001"], ContinueWatching.Pick(reopened.Entries(), hidden: reopened.HiddenFromContinue(), nextEpisode: _ => next).Select(pick => pick.Entry.Key));
    }

    [Fact]
    public async Task ViewingAndFavouritesReachTheOtherDeviceOfTheAccount()
    {
        using var first = new TempDir();
        using var second = new TempDir();
        var credentials = new Credentials(stub.Server.Address, "demo", "demo-pass");
        var central = new Uri(stub.Server.Address + "/v1/sync");
        var favourite = LibrarySyncEntry.Favorite(ContentType.Movie, 2001, 1_767_225_600_000, false, "The Long Road");

        var phone = new WatchProgressStore(first.Path);
        // Disposing after the flush ends the first device before the second starts, so the second
        // can only learn the progress through the server.
        using (var sync = new AccountWatchSync(phone, new Library([favourite]), credentials, first.Path, central: central))
        {
            phone.Update("movie:2001", 90_000, 600_000);
            await sync.FlushNowAsync();
        }

        var desk = new WatchProgressStore(second.Path);
        using var other = new AccountWatchSync(desk, new Library([]), credentials, second.Path, central: central);
        IReadOnlyList<WatchSyncEntry>? merged = null;
        IReadOnlyList<LibrarySyncEntry>? library = null;
        // Handlers are attached before the flush so the first merge is caught.
        other.Merged += entries => merged = entries;
        other.LibraryMerged += entries => library = entries;
        await other.FlushNowAsync();

        Assert.Equal(90_000, desk.Get("movie:2001")!.PositionMs);
        Assert.Equal("movie:2001", Assert.Single(merged!).Key);
        Assert.Equal(favourite.Key, Assert.Single(library!).Key);
        // A new store on the same folder still reads 90 seconds, so the merged progress was saved
        // to disk.
        Assert.Equal(90_000, new WatchProgressStore(second.Path).Get("movie:2001")!.PositionMs);
    }

    [Fact]
    public void TheDataFolderIsMigratedTrimmedAndKeptInJson()
    {
        using var old = new TempDir();
        using var current = new TempDir();
        // Only known data files are copied from older folders; the unrelated file stays behind.
        File.WriteAllText(old.File("progress.json"), "{}");
        File.WriteAllText(old.File("unrelated.txt"), "x");
        DataMigration.CopyMissing(current.Path, [old.Path]);
        Assert.True(File.Exists(current.File("progress.json")));
        Assert.False(File.Exists(current.File("unrelated.txt")));
        // Once done, a file deleted since never comes back.
        File.Delete(current.File("progress.json"));
        DataMigration.CopyMissing(current.Path, [old.Path]);
        Assert.False(File.Exists(current.File("progress.json")));

        var cache = Directory.CreateDirectory(current.File("posters")).FullName;
        for (var i = 0; i < 4; i++)
        {
            var file = Path.Combine(cache, $"{i}.jpg");
            File.WriteAllBytes(file, new byte[100]);
            // Ages are 10, 9, 8 and 7 hours, so 0.jpg is oldest.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(i - 10));
        }
        // Four files hold 400 bytes, over the 300 limit, so the oldest go until 200 remain: 0.jpg
        // and 1.jpg are deleted and 2 is returned.
        Assert.Equal(2, DiskCacheTrimmer.Trim(cache, "*.jpg", 300, 200));
        Assert.Equal(["2.jpg", "3.jpg"], Directory.GetFiles(cache).Select(Path.GetFileName).Order());

        // Write creates the missing store subfolder; reading a file that does not exist gives null
        // instead of throwing.
        JsonFile.Write(current.File("store/settings.json"), new Dictionary<string, int> { ["volume"] = 7 });
        Assert.Equal(7, JsonFile.Read<Dictionary<string, int>>(current.File("store/settings.json"))!["volume"]);
        Assert.Null(JsonFile.Read<Dictionary<string, int>>(current.File("missing.json")));
    }

    /// <summary>The caller's favourites and hidden categories.</summary>
    private sealed class Library(IReadOnlyList<LibrarySyncEntry> entries) : ILibrarySyncSource
    {
        /// <summary>
        /// Hands the fixed list to the sync as this device's library.
        /// </summary>
        public IReadOnlyList<LibrarySyncEntry> LibraryEntries() => entries;
    }
}
