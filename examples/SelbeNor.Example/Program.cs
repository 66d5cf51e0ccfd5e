// A short tour of SelbeNor.Core: sign in, refresh the catalogue, sort and search it, and open one
// movie and one series.
// Usage: dotnet run --project examples/SelbeNor.Example -- SERVER USERNAME PASSWORD [QUERY]
using SelbeNor.Core.Browse;
using SelbeNor.Core.Storage;
using SelbeNor.Core.Xtream;

// Exit code 2 marks a usage mistake, 1 a refused sign-in or a panel error, and 0 a completed tour.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: SERVER USERNAME PASSWORD [QUERY]");
    return 2;
}
var credentials = new Credentials(args[0], args[1], args[2]);
using var client = new XtreamClient();
try
{
    // A panel that fails or can't be reached surfaces as an XtreamException, caught below.
    var account = await client.AuthenticateAsync(credentials);
    // The state and its message are printed before the authentication check, so a refused account
    // still shows why.
    var state = AccountStatusRules.Classify(account, DateTimeOffset.UtcNow);
    Console.WriteLine($"Account: {state} {AccountStatusText.Message(state, account.ExpiresAt, false)}");
    if (!account.Authenticated) return 1;

    // The cache is handed a function that yields the credentials, not the credentials themselves.
    var catalog = new CatalogLibraryCache(client, () => credentials);
    // Each content type reports its count from what is cached; a type that failed shows 0 and its
    // error text.
    var refreshed = await catalog.RefreshAllAsync();
    foreach (var type in Enum.GetValues<ContentType>())
        Console.WriteLine($"{type}: {catalog.Peek(type)?.Items.Count ?? 0} titles {refreshed.ErrorFor(type, false)}");

    var movies = catalog.Peek(ContentType.Movie)!.Items;
    Console.WriteLine("Movies by name:");
    // Split separates a trailing year from the name, so "Drive HD (2023)" prints as "Drive" and
    // "2023".
    foreach (var movie in LibrarySort.Sort(movies, LibraryOrder.Name).Take(5))
    {
        var (title, year) = TitleInfo.Split(movie.Name);
        Console.WriteLine($"  {title} {year}");
    }

    // Without a fourth argument the search uses "road".
    var query = ArabicSearch.Prepare(args.Length > 3 ? args[3] : "road");
    // The search runs over every content type's cached list, and a type with no list adds nothing;
    // names are cleaned before matching.
    var found = Enum.GetValues<ContentType>().SelectMany(type => catalog.Peek(type)?.Items ?? [])
        .Where(item => query.Matches(TitleInfo.Clean(item.Name))).ToList();
    Console.WriteLine($"Search \"{query.Text}\": {string.Join(", ", found.Select(item => TitleInfo.Clean(item.Name)))}");

    if (movies.Count > 0)
    {
        var info = await client.GetMovieInfoAsync(credentials, movies[0].Id);
        Console.WriteLine($"{TitleInfo.Clean(movies[0].Name)}: {info.Plot} [{info.Quality}] trailer {info.TrailerUrl}");
        // The stream address is built locally from the credentials, the movie id and its
        // extension.
        Console.WriteLine($"Stream: {new XtreamUrls(credentials).MovieStream(movies[0].Id, movies[0].Extension)}");
    }
    // The list pattern opens only the first series, and only when the list has at least one.
    if (catalog.Peek(ContentType.Series)?.Items is [var show, ..])
    {
        var series = await client.GetSeriesAsync(credentials, show.Id);
        Console.WriteLine($"{show.Name}: {series.Episodes.Count} episodes");
        foreach (var episode in series.Episodes)
            Console.WriteLine($"  {EpisodeLabels.Code(episode.Season, episode.Number)} {EpisodeTitles.Clean(episode.Title, show.Name)}");
        // The count check guards Episodes[0]; when NextEpisode gives null, no line is printed.
        if (series.Episodes.Count > 0 && ContinueWatching.NextEpisode(series.Episodes, series.Episodes[0].Id) is { } next)
            Console.WriteLine($"  next after the first: {EpisodeLabels.Code(next.Season, next.Number)}");
    }
    return 0;
}
catch (XtreamException error)
{
    // Only the exception's message is shown, and the exit code is 1.
    Console.WriteLine(error.Message);
    return 1;
}
