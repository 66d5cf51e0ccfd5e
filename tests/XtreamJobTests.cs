/*
 * Runs the client's panel jobs end to end over HTTP against the stub server: signing in and
 * classifying accounts, loading and merging catalogues, fetching details, falling back to another
 * address, switching client identity, and honouring server waits and retries. Most tests share the
 * class fixture's server. The address test starts its own servers so it can take one away. The
 * user name in each login picks which stub account answers.
 */
using System.Net;
using SelbeNor.Core.Networking;
using SelbeNor.Core.Storage;
using SelbeNor.Core.Xtream;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The panel jobs, against the panel stand-in.</summary>
public sealed class XtreamJobTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// The password defaults to the user name plus "-pass", which the stub accounts accept. Passing
    /// one, as with "nope", makes a refused sign-in.
    /// </summary>
    private Credentials Login(string user, string? password = null) =>
        new(stub.Server.Address, user, password ?? user + "-pass");

    [Fact]
    public async Task SignInTellsTheAccountStateInEitherLanguage()
    {
        using var client = new XtreamClient();
        var now = DateTimeOffset.UtcNow;
        var states = new Dictionary<string, AccountState>();
        foreach (var user in new[] { "demo", "ending", "expired", "suspended", "blocked" })
            states[user] = AccountStatusRules.Classify(await client.AuthenticateAsync(Login(user)), now);
        // Values come out in the order the users were added, so each user lines up with its
        // expected state.
        Assert.Equal([AccountState.Active, AccountState.ExpiringSoon, AccountState.Expired, AccountState.Disabled, AccountState.Banned], states.Values);

        var wrong = Login("demo", "nope");
        var refused = await client.AuthenticateAsync(wrong);
        Assert.False(refused.Authenticated);
        var state = AccountStatusRules.Classify(refused, now);
        // Passing true asks for the Arabic wording.
        Assert.Equal(AccountStatusText.WrongCredentialsArabic, AccountStatusText.Message(state, refused.ExpiresAt, true));
        // Inside the rejection window the account's other calls fail without asking the panel.
        Assert.True(client.WasRejected(wrong));
        var error = await Assert.ThrowsAsync<XtreamException>(() => client.GetCategoriesAsync(wrong, ContentType.Live));
        // The failure raised locally from the rejection is still described with the
        // account-rejection wording.
        Assert.Equal("رُفض هذا الحساب. حدّث بيانات الاتصال المحفوظة في الإعدادات.", XtreamClient.DescribeArabic(error));
    }

    [Fact]
    public async Task CatalogueLoadsHidesCategoriesAndShowsConnectionsTogether()
    {
        using var client = new XtreamClient();
        var active = Login("demo");
        var hidden = new HashSet<string>();
        IReadOnlyList<CatalogSource> sources = [new("", "Home", active), new("second-connection", "Other", Login("ending"))];
        // Only the live section reads the shared hidden set. Other types get a new empty set on
        // each call, so they never hide anything.
        var cache = new CatalogLibraryCache(client, () => active, () => sources, (_, type) => type == ContentType.Live ? hidden : new HashSet<string>());

        var result = await cache.RefreshAllAsync();
        // Three sections, one per content type, load with no errors from either connection.
        Assert.Equal(3, result.UpdatedSections);
        Assert.Empty(result.Errors);
        var movies = cache.Peek(ContentType.Movie)!;
        // The same titles from the second connection fold onto the first one's cards.
        Assert.Equal(3, movies.Items.Count);
        // Each card holds exactly one alternate, and its source starts with the second
        // connection's id.
        Assert.All(movies.Items, item => Assert.Equal("second-con", Assert.Single(item.Alternates).Source[..10]));
        Assert.Equal(2, cache.SourcesOf(ContentType.Movie).Count);

        // The hidden set is the same object the delegate returns. Adding the first live category's
        // id and calling Reapply drops that category's channels and leaves one category.
        hidden.Add(cache.Peek(ContentType.Live)!.Categories[0].Id);
        cache.Reapply();
        Assert.DoesNotContain(cache.Peek(ContentType.Live)!.Items, item => item.Name.Contains("Jazeera"));
        Assert.Single(cache.Peek(ContentType.Live)!.Categories);
    }

    [Fact]
    public async Task MovieDetailsCarryPlotTrailerCollectionThumbsAndQuality()
    {
        using var client = new XtreamClient();
        var info = await client.GetMovieInfoAsync(Login("demo"), 2001);
        Assert.StartsWith("A driver", info.Plot);
        Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", info.TrailerUrl!.AbsoluteUri);
        Assert.Equal((7, "Road Saga"), (info.CollectionId, info.CollectionName));
        Assert.Equal(2, info.Thumbs!.Sheets.Count);
        Assert.Equal("FHD", info.Quality);
        Assert.Equal("http://img.example/road-back.jpg", info.Backdrop);
    }

    [Fact]
    public async Task SeriesEpisodesComeInOrderAndTheNextOneIsFound()
    {
        using var client = new XtreamClient();
        var series = await client.GetSeriesAsync(Login("demo"), 3001);
        // Episodes come back in order, 4001 to 4003.
        Assert.Equal([4001, 4002, 4003], series.Episodes.Select(episode => episode.Id));
        Assert.Equal("45 min/ep", series.Info.Duration);
        Assert.Equal(new IntroRange(30, 95), series.Episodes[0].Intro);
        // The episode after 4002 is 4003; after the last one there is none, so null.
        Assert.Equal(4003, ContinueWatching.NextEpisode(series.Episodes, 4002)!.Id);
        Assert.Null(ContinueWatching.NextEpisode(series.Episodes, 4003));
    }

    [Fact]
    public async Task TheAccountsOtherAddressAnswersWhenItsOwnDoesNot()
    {
        var addresses = new AccountAddresses();
        Credentials credentials;
        string other;
        // Two port-0 URLs bind two different free ports, so one stub answers on two addresses. The
        // using block stops it before the second half of the test.
        await using (var both = await Stub.StartAsync("http://127.0.0.1:0", "http://127.0.0.1:0"))
        {
            credentials = new Credentials(both.Addresses[0], "demo", "demo-pass");
            other = both.Addresses[1];
            using var first = new XtreamClient(addresses: addresses);
            // Signing in records the other address the panel reports, so Alternates holds that one
            // and not the one used.
            await first.AuthenticateAsync(credentials);
            Assert.Equal([other], addresses.Alternates(credentials));
        }
        // The saved address is gone; only the other one is served again.
        await using var remaining = await Stub.StartAsync(other);
        // The new client shares the same AccountAddresses, and the no-op delay keeps retries from
        // sleeping.
        using var client = new XtreamClient(addresses: addresses, delay: (_, _) => Task.CompletedTask);
        // The saved address no longer answers, so the call succeeds only through the alternate,
        // which then becomes the account's base.
        var categories = await client.GetCategoriesAsync(credentials, ContentType.Movie);
        Assert.Equal(2, categories.Count);
        Assert.Equal(other, addresses.BaseFor(credentials));
    }

    [Fact]
    public async Task ARefusedClientIdentityIsRetriedUnderAnotherAndRemembered()
    {
        using var folder = new TempDir();
        var store = new ClientIdentityStore();
        store.Load(folder.File("client-identities.json"));
        var url = new XtreamUrls(Login("picky")).Auth();
        // IdentityHttpHandler sits in front of a plain socket handler. The "picky" account refuses
        // the first profile, so an OK answer means another profile was tried.
        using (var http = new HttpClient(new IdentityHttpHandler(store, new SocketsHttpHandler())))
        {
            using var response = await http.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
        // The store now holds a profile other than the first for this URL. The reload below shows
        // it was written to the file.
        Assert.NotEqual(ClientIdentityStore.Profiles[0], store.Get(new Uri(url)));
        // A new session asks with the identity that worked first.
        var reloaded = new ClientIdentityStore();
        reloaded.Load(folder.File("client-identities.json"));
        Assert.Equal(store.Get(new Uri(url)), reloaded.Get(new Uri(url)));

        // The client's own requests take the same path.
        using var client = new XtreamClient();
        Assert.True((await client.AuthenticateAsync(Login("picky"))).Authenticated);
    }

    [Fact]
    public async Task AServersWaitIsRespectedAndTransientFailuresRetried()
    {
        using var client = new XtreamClient();
        var busy = Login("busy");
        // The stub asks the "busy" account to wait, and the refusal's message carries the 42
        // seconds.
        var error = await Assert.ThrowsAsync<XtreamException>(() => client.GetItemsAsync(busy, ContentType.Movie));
        Assert.Equal("The server asked you to wait 42 seconds before trying again.", error.Message);
        var uri = new Uri(new XtreamUrls(busy).Items(ContentType.Movie));
        // The range allows for time passed since the answer: at most 42 seconds remain, and at
        // least 30.
        Assert.InRange(client.Cooldowns.Remaining(uri), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(42));
        // The whole origin waits, so the next call fails here without a request.
        var held = await Assert.ThrowsAsync<XtreamException>(() => client.GetCategoriesAsync(busy, ContentType.Live));
        // A different path and content type still meet the cooldown, because it covers the whole
        // origin, and the failure wraps an XtreamHttpException.
        Assert.IsType<XtreamHttpException>(held.InnerException);

        var waits = new List<TimeSpan>();
        // The first two requests get 503 and the third reaches the stub, so exactly two retries
        // happen.
        using var flaky = new XtreamClient(new FailFirst(2, HttpStatusCode.ServiceUnavailable),
            delay: (wait, _) => { waits.Add(wait); return Task.CompletedTask; });
        Assert.Equal(3, (await flaky.GetItemsAsync(Login("demo"), ContentType.Live)).Count);
        // The recorded waits double, 400 then 800 milliseconds.
        Assert.Equal([TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(800)], waits);
    }

    /// <summary>Answers the first requests with an error, then lets them through.</summary>
    private sealed class FailFirst(int failures, HttpStatusCode status) : DelegatingHandler(new SocketsHttpHandler())
    {
        private int _left = failures;

        /// <summary>
        /// Decrement returns the new count. With failures 2 it yields 1 and then 0, both failing,
        /// then -1 lets the request through. Interlocked keeps the count right across concurrent
        /// sends.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Interlocked.Decrement(ref _left) >= 0 ? Task.FromResult(new HttpResponseMessage(status)) : base.SendAsync(request, ct);
    }
}
