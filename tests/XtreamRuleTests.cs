/*
 * Checks the rules under the panel client using hand-written JSON and fixed clocks, plus a few
 * calls through the shared stub server for error wording and catalogue caching. The parser tests
 * feed the loose shapes panels send, such as numbers as strings, keyed objects for lists and stray
 * entries, and pin what comes out. The rest pin account-state precedence, which failures count as
 * transient or as connection failures, address filtering and rewriting, merging of connections,
 * origin cooldowns and the backoff table.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using SelbeNor.Core.Networking;
using SelbeNor.Core.Playback;
using SelbeNor.Core.Xtream;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The rules the panel jobs rest on: parsing what panels send, account states, retries and
/// waits, the remembered addresses and the merged catalogue.</summary>
public sealed class XtreamRuleTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// The parser's own document options are needed: one item list below ends an object with a
    /// trailing comma, which the default options would reject.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text, XtreamParser.DocumentOptions).RootElement;

    [Fact]
    public void TheAccountAnswerIsReadTolerantly()
    {
        // auth given as the string "1" counts as true, and "3.000000" reads as 3. An exp_date in
        // exponent form gives no expiry at all.
        var account = XtreamParser.ParseAccount(Json("""{"user_info":{"auth":"1","status":"","exp_date":"1.7e9","max_connections":"3.000000","active_cons":2}}"""));
        Assert.Equal(new AccountInfo(true, "", null, 3, 2), account);
        // A "banned" status overrides auth 1.
        Assert.False(XtreamParser.ParseAccount(Json("""{"user_info":{"auth":1,"status":"banned"}}""")).Authenticated);
        // A fractional count of 1.5 comes out as 1.
        Assert.Equal(1, XtreamParser.ParseAccount(Json("""{"user_info":{"auth":1,"max_connections":"1.5"}}""")).MaxConnections);
        Assert.Equal(0, XtreamParser.ParseAccount(Json("""{"user_info":{"auth":1,"max_connections":0}}""")).MaxConnections);
        // A root that is not an object yields an unauthenticated account with empty values.
        Assert.Equal(new AccountInfo(false, "", null, 0, 0), XtreamParser.ParseAccount(Json("[]")));
        // Non-string entries are dropped, while empty strings are kept.
        Assert.Equal(["http://a", ""], XtreamParser.ParseServerAddresses(Json("""{"server_info":{"selbenor_addresses":["http://a",7,""]}}""")));
    }

    [Fact]
    public void AccountStatesFollowAuthenticationThenStatusThenDate()
    {
        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        AccountState Of(bool auth, string status, DateTimeOffset? expires = null) =>
            AccountStatusRules.Classify(new AccountInfo(auth, status, expires, 1, 0), now);
        // Authentication decides first, and an authenticated account ignores its status. An expiry
        // exactly seven days away is ExpiringSoon, while one second later is Active.
        Assert.Equal(AccountState.ExpiringSoon, Of(true, "Banned", now.AddDays(7)));
        Assert.Equal(AccountState.Active, Of(true, "", now.AddDays(7).AddSeconds(1)));
        // An authenticated account past its expiry is still ExpiringSoon, not Expired.
        Assert.Equal(AccountState.ExpiringSoon, Of(true, "Active", now.AddDays(-1)));
        // Status is matched after trimming and without regard to case.
        Assert.Equal(AccountState.Banned, Of(false, " BANNED "));
        // For a refused account, the status wins over the date.
        Assert.Equal(AccountState.Disabled, Of(false, "Suspended", now.AddDays(-3)));
        // With no status, an expiry equal to now counts as Expired.
        Assert.Equal(AccountState.Expired, Of(false, "", now));
        // A refusal with a usable status and a future date means wrong credentials, which is not a
        // subscription problem.
        Assert.Equal(AccountState.WrongCredentials, Of(false, "Active", now.AddDays(3)));
        Assert.False(AccountStatusRules.IsSubscriptionProblem(AccountState.WrongCredentials));

        Assert.Equal("Your subscription ends soon. Renew it with your provider to keep watching.", AccountStatusText.Message(AccountState.ExpiringSoon, null, false));
        // The Arabic Expired text includes the expiry as a year-month-day date.
        Assert.Contains("2026-12-03", AccountStatusText.Message(AccountState.Expired, new DateTimeOffset(2026, 12, 3, 12, 0, 0, TimeSpan.Zero), true));
        // Active has no message.
        Assert.Equal("", AccountStatusText.Message(AccountState.Active, now, false));
        // A refusal raised for a subscription problem is worded from the state, in both languages.
        var refusal = new XtreamException(new AccountInfo(false, "Disabled", null, 1, 0), AccountState.Disabled);
        // Built from an account and a state, the exception's Message is the state's English text,
        // and DescribeArabic gives the Arabic one.
        Assert.Equal(AccountStatusText.Message(AccountState.Disabled, null, false), refusal.Message);
        Assert.Equal(AccountStatusText.Message(AccountState.Disabled, null, true), XtreamClient.DescribeArabic(refusal));
    }

    [Fact]
    public void ListsAreReadFromEveryShapePanelsSend()
    {
        // This is the keyed-object list: entry "1" has id 0 and is skipped, leaving ids 5 and 6.
        var items = XtreamParser.ParseItems(Json("""
            {"0":{"stream_id":"5","name":" A ","added":"0","last_modified":"99","rating":" 5.8 ","releasedate":"2019-05-03"},
             "1":{"stream_id":0,"name":"skipped"},
             "2":{"stream_id":6,"stream_icon":" http://i ","year":"n/a","release_date":"x 1999","collection_id":"-3","collection_name":"C",}}
            """), ContentType.Movie);
        Assert.Equal([5, 6], items.Select(item => item.Id));
        // Name and rating are trimmed, and an added value of "0" falls back to last_modified 99.
        // The year comes from releasedate, and movies default to mp4.
        Assert.Equal(("A", 99L, "5.8", 2019, "mp4"), (items[0].Name, items[0].AddedAt, items[0].Rating, items[0].Year, items[0].Extension));
        // An unreadable year falls back to release_date, where 1999 is found in "x 1999". A
        // negative collection_id becomes 0.
        Assert.Equal(("http://i", 1999, 0, ""), (items[1].ImageUrl, items[1].Year, items[1].CollectionId, items[1].CollectionName));
        // Live items default to ts, and series items take their id from series_id.
        Assert.Equal("ts", Assert.Single(XtreamParser.ParseItems(Json("""[{"stream_id":1}]"""), ContentType.Live)).Extension);
        Assert.Equal(3001, Assert.Single(XtreamParser.ParseItems(Json("""[{"series_id":3001,"cover":"c"}]"""), ContentType.Series)).Id);
        // null means no categories, but an empty object, or one with a non-numeric key, is
        // rejected. Inside an array, a non-object is skipped and a nameless category becomes
        // "Uncategorized".
        Assert.Empty(XtreamParser.ParseCategories(Json("null")));
        Assert.Throws<XtreamException>(() => XtreamParser.ParseCategories(Json("{}")));
        Assert.Throws<XtreamException>(() => XtreamParser.ParseCategories(Json("""{"0":{},"x":{}}""")));
        Assert.Equal(new Category("5", "Uncategorized"), Assert.Single(XtreamParser.ParseCategories(Json("""[{"category_id":5},"junk"]"""))));
        // A five-digit run gives 0, and a year in parentheses or at the start of a date is read.
        // 1869 also gives 0.
        Assert.Equal([0, 1999, 2019, 0], new[] { "12020", "Film (1999)", "2019-05-03", "1869" }.Select(XtreamParser.YearOf));
        // "n/a" and "0" mean no rating; other values are written with one decimal.
        Assert.Equal(["", "", "1.0", "7.0"], new[] { "n/a", "0", "1.000000", "7" }.Select(XtreamParser.NormalizeRating));
    }

    [Fact]
    public void SeriesAndMovieDetailsComeFromEveryLayout()
    {
        var byPosition = XtreamParser.ParseSeries(Json("""
            {"episodes":[[{"id":1},"x",{"id":2,"season":9}],[{"id":3,"episode_num":4,"info":{"intro_start":"10","intro_end":"5","credits_start":"NaN"}}]]}
            """));
        // In the array layout, the outer position gives the season and the inner position gives
        // the number, counting the skipped "x", unless season or episode_num is set. Results sort
        // by season, then number.
        Assert.Equal([(1, 1, 1), (3, 2, 4), (2, 9, 3)], byPosition.Episodes.Select(e => (e.Id, e.Season, e.Number)));
        // An intro that ends before it starts is dropped, and a "NaN" credits start is read as
        // none.
        Assert.Null(byPosition.Episodes[1].Intro);
        Assert.Null(byPosition.Episodes[1].CreditsStartSeconds);
        Assert.Equal(MediaInfo.Empty, byPosition.Info);
        var byKey = XtreamParser.ParseSeries(Json("""{"info":{"episode_run_time":"0"},"episodes":{"0":[{"id":7}]," 2 ":[{"id":8,"season":5}],"S1":[{"id":9,"season":3}]}}"""));
        // In the keyed layout, a trimmed numeric key sets the season even over a season field, so
        // 8 is in season 2, not 5. A non-numeric key like "S1" leaves the field's 3.
        Assert.Equal([(7, 0), (8, 2), (9, 3)], byKey.Episodes.Select(e => (e.Id, e.Season)));
        // A run time of "0" leaves the duration empty.
        Assert.Equal("", byKey.Info.Duration);

        var movie = XtreamParser.ParseMovieInfo(Json("""{"info":{"plot":" ","description":"D","cover_big":"C","backdrop_path":" B ","trailer":" JzMp1ZJmBdY ","video":{"height":"2160","width":3840}}}"""));
        // A blank plot falls back to description, and values are trimmed. A 2160 by 3840 video
        // reads as 4K.
        Assert.Equal(("D", "C", "B", "JzMp1ZJmBdY", "4K"), (movie.Plot, movie.Poster, movie.Backdrop, movie.Trailer, movie.Quality));
        Assert.Null(movie.Thumbs);
        Assert.Equal(MediaInfo.Empty, XtreamParser.ParseMovieInfo(Json("""{"info":[]}""")));
        // Badge takes height, then width. A width of 1920 makes FHD even at height 800, and height
        // 0 gives no badge.
        Assert.Equal(["", "SD", "HD", "FHD", "FHD", "4K"],
            new[] { (0, 1920), (576, 720), (720, 1280), (1080, 1440), (800, 1920), (1600, 3840) }.Select(size => VideoQuality.Badge(size.Item1, size.Item2)));
        Assert.Equal(new IntroRange(1.5, 2), IntroRange.From(1.5, 2));
        // From returns null unless the end is after the start.
        Assert.Null(IntroRange.From(2, 2));
        // StartMs rounds 12345.6 ms up to 12346.
        Assert.Equal(12346, new IntroRange(12.3456, 20).StartMs);
    }

    [Fact]
    public void OnlyFailuresThatMayPassAreRetried()
    {
        Assert.True(XtreamClient.IsTransientStatus(HttpStatusCode.ServiceUnavailable));
        Assert.True(XtreamClient.IsTransientStatus(HttpStatusCode.RequestTimeout));
        Assert.False(XtreamClient.IsTransientStatus(HttpStatusCode.TooManyRequests));
        Assert.False(XtreamClient.IsTransientStatus(HttpStatusCode.NotFound));
        var refused = new HttpRequestException(HttpRequestError.ConnectionError, "x", new SocketException((int)SocketError.ConnectionRefused));
        Assert.True(XtreamClient.IsTransient(refused, default));
        Assert.True(XtreamClient.IsConnectionFailure(refused));
        // A refused connection is retried, but not once the caller's token is canceled.
        Assert.False(XtreamClient.IsTransient(refused, new CancellationToken(true)));
        var unknownName = new HttpRequestException("x", new SecureDnsException("none", true));
        Assert.False(XtreamClient.IsTransient(unknownName, default));
        // The unknownName failure is not retried, yet it still counts as a connection failure.
        Assert.True(XtreamClient.IsConnectionFailure(unknownName));
        Assert.False(XtreamClient.IsTransient(new XtreamException("not a panel"), default));
        // A bare TaskCanceledException with an uncanceled token counts as transient.
        Assert.True(XtreamClient.IsTransient(new TaskCanceledException(), default));
        var tls = new HttpRequestException(HttpRequestError.SecureConnectionError, "tls");
        Assert.False(XtreamClient.IsConnectionFailure(tls));
        // TLS failures and bad-gateway answers are not connection failures.
        Assert.False(XtreamClient.IsConnectionFailure(new XtreamHttpException(HttpStatusCode.BadGateway)));
    }

    [Fact]
    public async Task PanelAnswersBecomeTheRightMessages()
    {
        using var client = new XtreamClient();
        var demo = new Credentials(stub.Server.Address, "demo", "demo-pass");
        var notFound = await Assert.ThrowsAsync<XtreamException>(() =>
            client.GetCategoriesAsync(demo with { Host = stub.Server.Address + "/nothing-here" }, ContentType.Live));
        Assert.Equal("The server has no Xtream Codes API at this address (404).", notFound.Message);
        Assert.Equal("لا توجد واجهة Xtream Codes على هذا العنوان (404).", XtreamClient.DescribeArabic(notFound));

        // An expired account's catalogue call is refused with its own state, and the refresh reports
        // every section so.
        var expired = new Credentials(stub.Server.Address, "expired", "expired-pass");
        // The expired account's refusal fails every section. ErrorFor gives the English text when
        // its second argument is false.
        var denied = await new CatalogLibraryCache(client, () => expired).RefreshAllAsync();
        Assert.Equal(0, denied.UpdatedSections);
        Assert.StartsWith("Your subscription with this provider ended on ", denied.ErrorFor(ContentType.Series, false));

        var busy = new Credentials(stub.Server.Address, "busy", "busy-pass");
        var result = await new CatalogLibraryCache(client, () => busy).RefreshAllAsync();
        // For "busy", only the movie section fails with the wait; the other two load. A section
        // without an error reports an empty string.
        Assert.Equal(2, result.UpdatedSections);
        Assert.Equal("طلب الخادم الانتظار 42 ثانية قبل المحاولة مرة أخرى.", result.ErrorFor(ContentType.Movie, true));
        Assert.Equal("", result.ErrorFor(ContentType.Live, true));
        // GetAsync throws before returning a task when the credentials delegate yields null, hence
        // Throws and not ThrowsAsync.
        Assert.Throws<InvalidOperationException>(() => { _ = new CatalogLibraryCache(client, () => null).GetAsync(ContentType.Live); });
    }

    [Fact]
    public async Task ClearingTheCatalogueDropsWhatWasHeld()
    {
        using var client = new XtreamClient();
        var demo = new Credentials(stub.Server.Address, "demo", "demo-pass");
        var cache = new CatalogLibraryCache(client, () => demo);
        var first = cache.GetAsync(ContentType.Live);
        // While the first load runs, even a refresh request returns the same task instead of
        // starting another.
        Assert.Same(first, cache.GetAsync(ContentType.Live, refresh: true));
        var live = await first;
        Assert.Same(live, await cache.GetAsync(ContentType.Live));
        cache.Clear();
        Assert.Null(cache.Peek(ContentType.Live));
        // With no matching hidden id, WithoutHidden returns the same library; hiding "1" removes
        // it from CategoryNames.
        Assert.Same(live, CatalogLibraryCache.WithoutHidden(live, new HashSet<string> { "nope" }));
        var without = CatalogLibraryCache.WithoutHidden(live, new HashSet<string> { "1" });
        Assert.False(without.CategoryNames.ContainsKey("1"));
    }

    [Fact]
    public void ConnectionsShownTogetherMergeByName()
    {
        var a = new Library(ContentType.Movie, [new Category("1", "Action | أكشن"), new Category("2", "!!")],
            [new MediaItem(ContentType.Movie, 5, "The Office", "1", "", "mp4", "", 0), new MediaItem(ContentType.Movie, 6, "The Office", "1", "", "mp4", "", 0)],
            new Dictionary<string, string>());
        var b = new Library(ContentType.Movie, [new Category("9", "action/أكشن"), new Category("3", "??")],
            [new MediaItem(ContentType.Movie, 50, "the-office!", "9", "", "mkv", "", 0), new MediaItem(ContentType.Movie, 51, "THE OFFICE", "9", "", "mkv", "", 0)],
            new Dictionary<string, string>());
        var merged = CatalogMerge.Merge(ContentType.Movie, [(new CatalogSource("", "A", new("h", "u", "p")), a), (new CatalogSource("0123456789abcdef", "B", new("h2", "u", "p")), b)]);
        // Categories whose keys agree merge into the first source's, while "!!" and "??" stay
        // apart. An unmatched category from another source gets the first 12 characters of its
        // source id, a "~", and its own id.
        Assert.Equal(["1", "2", "0123456789ab~3"], merged.Categories.Select(category => category.Id));
        // Only the first copy from the other connection folds onto a card; the next one stands alone.
        Assert.Equal([5, 6, 51], merged.Items.Select(item => item.Id));
        Assert.Equal(50, Assert.Single(merged.Items[0].Alternates).Id);
        // The standalone copy carries the merged category id 1, since its own category 9 merged
        // there.
        Assert.Equal("1", merged.Items[2].CategoryId);
        Assert.True(merged.Items[0].Is(50, "0123456789abcdef"));
        // Is and CopyFrom find the alternate by its id and source id, and the copy keeps its own
        // mkv extension.
        Assert.Equal("mkv", merged.Items[0].CopyFrom("0123456789abcdef")!.Extension);
        // A single source returns its library unchanged, as the same instance.
        Assert.Same(a, CatalogMerge.Merge(ContentType.Movie, [(new CatalogSource("", "A", new("h", "u", "p")), a)]));
        // Keys are trimmed and lowercased, with the hyphen turned into a space and the "!"
        // dropped.
        Assert.Equal("the office", CatalogMerge.Key("  The-Office! "));
    }

    [Fact]
    public void RememberedAddressesAreFilteredOrderedAndKept()
    {
        Assert.Equal(["http://b.example:8080", "https://c.example"],
            AccountAddresses.Filter("A.example", ["http://a.example:80/", "http://B.example:8080/x", "ftp://d", "http://u:p@e.example", "http://b.example:8080", " https://c.example "]));
        // At most eight addresses are kept.
        Assert.Equal(8, AccountAddresses.Filter("a", Enumerable.Range(1, 12).Select(i => $"http://h{i}")).Count);

        using var folder = new TempDir();
        var addresses = new AccountAddresses();
        // Loading from a file that does not exist yet starts empty.
        addresses.Load(folder.File("addresses.json"));
        var account = new Credentials("a.example", "u", "p");
        addresses.Remember(account, ["http://b.example", "http://c.example"]);
        Assert.Equal(["http://b.example", "http://c.example"], addresses.Candidates(account, "http://a.example"));
        addresses.UseWorking(account, "http://c.example");
        Assert.Equal("http://c.example", addresses.BaseFor(account));
        // Rewrite moves a URL on the account's own host to the working base, and Rebase does the
        // same for a URL on another remembered address.
        Assert.Equal("http://c.example/live/u/p/1.ts", addresses.Rewrite("http://a.example/live/u/p/1.ts"));
        Assert.Equal("http://c.example/movie/u/p/2.mp4", addresses.Rebase("http://b.example/movie/u/p/2.mp4"));
        // From the working address, the same path is offered on the account's host and on the
        // remaining alternate.
        Assert.Equal(["http://a.example/x", "http://b.example/x"], addresses.OtherAddressesOf(new Uri("http://c.example/x")).Select(uri => uri.AbsoluteUri));
        addresses.UseWorking(account, "http://elsewhere.example");
        // An address outside the account's set is not taken as working.
        Assert.Equal("http://c.example", addresses.BaseFor(account));

        // Working addresses last for the session; the alternates are read back.
        var reloaded = new AccountAddresses();
        reloaded.Load(folder.File("addresses.json"));
        // The working choice is not saved, so a reload goes back to the account's host.
        Assert.Equal("http://a.example", reloaded.BaseFor(account));
        Assert.Equal(["http://b.example", "http://c.example"], reloaded.Alternates(account));
        addresses.ResetWorking();
        Assert.Equal("http://a.example", addresses.BaseFor(account));
        addresses.Remember(account, []);
        Assert.False(addresses.HasAlternates(account));
        // Remembering an empty list forgets the alternates, leaving no candidates.
        Assert.Empty(addresses.Candidates(account, null));
    }

    [Fact]
    public void AnOriginWaitsAsLongAsItWasAsked()
    {
        var now = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        // A date in the header gives the time until that date, a past date gives zero, and no
        // header gives DefaultWait.
        Assert.Equal(TimeSpan.FromSeconds(30), OriginCooldowns.WaitFrom(new RetryConditionHeaderValue(now.AddSeconds(30)), now));
        Assert.Equal(TimeSpan.Zero, OriginCooldowns.WaitFrom(new RetryConditionHeaderValue(now.AddSeconds(-30)), now));
        Assert.Equal(OriginCooldowns.DefaultWait, OriginCooldowns.WaitFrom(null, now));

        var clock = now;
        // The clock is injected so the test can move time forward.
        var cooldowns = new OriginCooldowns(() => clock);
        var logo = new Uri("http://tv.example:8080/logo.png");
        Assert.Equal(TimeSpan.FromSeconds(120), cooldowns.Limit(logo, new RetryConditionHeaderValue(TimeSpan.FromSeconds(120))));
        // A shorter wait on the same origin, with its host in other case, is returned but does not
        // cut the 120 seconds already set.
        Assert.Equal(TimeSpan.FromSeconds(10), cooldowns.Limit(new Uri("http://TV.example:8080/player_api.php"), new RetryConditionHeaderValue(TimeSpan.FromSeconds(10))));
        Assert.Equal(TimeSpan.FromSeconds(120), cooldowns.Remaining(new Uri("http://tv.example:8080/other")));
        // Another port is another origin, with nothing to wait for.
        Assert.Equal(TimeSpan.Zero, cooldowns.Remaining(new Uri("http://tv.example:9090/")));
        clock = now.AddMinutes(3);
        Assert.Equal(TimeSpan.Zero, cooldowns.Remaining(logo));

        // The delay starts at 5 seconds and doubles per attempt, so attempt 5 gives 5 times 32,
        // which is 160. It is capped at 300 from attempt 6 on.
        Assert.Equal([5, 10, 160, 300, 300], new[] { 0, 1, 5, 6, 60 }.Select(attempt => LibraryRetry.Delay(attempt).TotalSeconds));
    }
}
