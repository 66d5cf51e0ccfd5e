/*
 * Checks the browse helpers through fixed inputs and their expected outputs. These cover stream
 * and info addresses with an escaped login, pasted links and typed server addresses, search
 * normalisation and scoring, grid sorting and genre filters, title and episode labels, trailer
 * links, and the scrub-thumbnail sheet arithmetic.
 */
using SelbeNor.Core.Browse;
using SelbeNor.Core.Storage;
using SelbeNor.Core.Utils;
using SelbeNor.Core.Xtream;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>Addresses, search, the grid, titles and labels, trailers and scrub thumbnails.</summary>
public sealed class BrowseJobTests
{
    /// <summary>
    /// Builds a movie whose other constructor arguments are fixed, so each case differs only in
    /// name, rating, added value, year and genre.
    /// </summary>
    private static MediaItem Item(int id, string name, string rating = "", long added = 0, int year = 0, string genre = "") =>
        new(ContentType.Movie, id, name, "10", "", "mp4", rating, added) { Year = year, Genre = genre };

    [Fact]
    public void StreamAddressesCarryTheEscapedLogin()
    {
        var urls = new XtreamUrls(new Credentials("Panel.example:8080/", "user/1", "a&b c"), "panel.example:8080/");
        Assert.Equal("http://panel.example:8080/live/user%2F1/a%26b%20c/7.ts", urls.LiveStream(7));
        Assert.Equal("http://panel.example:8080/movie/user%2F1/a%26b%20c/8.mkv", urls.MovieStream(8, ".MKV"));
        // ".MKV" is lowered to "mkv", while "toolongext" falls back to "mp4".
        Assert.Equal("http://panel.example:8080/series/user%2F1/a%26b%20c/9.mp4", urls.EpisodeStream(9, "toolongext"));
        Assert.Equal("http://panel.example:8080/player_api.php?username=user%2F1&password=a%26b%20c&action=get_vod_info&vod_id=5", urls.MovieInfo(5));
    }

    [Fact]
    public void APastedLinkAndATypedAddressAreRead()
    {
        // The first username wins over the later "other", and the password is unescaped from p%26w
        // to "p&w".
        Assert.True(XtreamLink.TryParse(" Panel.Example:8080/get.php?type=m3u&password=p%26w&username=u&username=other ", out var link));
        Assert.Equal(new XtreamLink("http://panel.example:8080", "u", "p&w"), link);
        Assert.False(XtreamLink.TryParse("http://panel.example:8080", out _));
        // An empty first username refuses the link even though a later one is present.
        Assert.False(XtreamLink.TryParse("panel.example/get.php?username=&username=u&password=p", out _));
        // The scheme and host are lowered, the default port 443 and the path are dropped, and a
        // non-web scheme gives "".
        Assert.Equal("https://tv.example", ServerAddress.Normalize(" HTTPS://TV.example:443/c/ "));
        Assert.Equal("", ServerAddress.Normalize("ftp://tv.example"));
        Assert.Equal("tv.example:8080/c", ServerAddress.Display("http://tv.example:8080/c"));
    }

    [Fact]
    public void SearchFindsArabicTitlesHoweverTheyAreTyped()
    {
        // Hyphens and underscores become spaces, then case is lowered and the ends are trimmed.
        Assert.Equal("al hayba", ArabicSearch.Normalize("  Al-Hayba_ "));
        Assert.Equal(ArabicSearch.Normalize("مدرسة الروابي"), ArabicSearch.Normalize("مَدْرَسَةُ الرّوابي"));
        // A Latin query with a digit is marked as transliterating and scores 50 against the Arabic
        // title.
        var query = ArabicSearch.Prepare("sou2al");
        Assert.True(query.Transliterates);
        Assert.Equal(50, query.Score("سؤال"));
        // The same words score 100, the same words reordered score 60, and no match scores 0.
        Assert.Equal(100, ArabicSearch.Prepare("the office").Score("The-Office"));
        Assert.Equal(60, ArabicSearch.Prepare("office the").Score("The Office"));
        Assert.Equal(0, ArabicSearch.Prepare("road").Score("Night Harbor"));

        // A true first flag gives Prompt; with no results, a true third flag gives Loading, and
        // otherwise the fourth flag chooses Failed over NoMatches.
        Assert.Equal(SearchState.Prompt, SearchStatus.Decide(true, 3, true, true));
        Assert.Equal(SearchState.Results, SearchStatus.Decide(false, 2, true, false));
        Assert.Equal(SearchState.Loading, SearchStatus.Decide(false, 0, true, true));
        Assert.Equal(SearchState.Failed, SearchStatus.Decide(false, 0, false, true));
        Assert.Equal(SearchState.NoMatches, SearchStatus.Decide(false, 0, false, false));
    }

    [Fact]
    public void TheGridSortsAndFiltersBySection()
    {
        MediaItem[] items = [Item(1, "EN - Zulu", "47", 10, 0, "Drama"), Item(2, "Alpha (2001)", "9.8", 30, 0, "Action"), Item(3, "Mike", "", 20, 2024, "drama / Action")];
        // "9.8" ranks above "47", and the empty rating comes last.
        Assert.Equal([2, 1, 3], LibrarySort.Sort(items, LibraryOrder.Rating).Select(item => item.Id));
        // Item 2 has no Year set, yet the "(2001)" in its name ranks it above item 1, which has no
        // year at all.
        Assert.Equal([3, 2, 1], LibrarySort.Sort(items, LibraryOrder.Year).Select(item => item.Id));
        // "EN - Zulu" sorts as "Zulu", after "Mike", so the language prefix is ignored.
        Assert.Equal([2, 3, 1], LibrarySort.Sort(items, LibraryOrder.Name).Select(item => item.Id));
        // Newest first: added values 30, 20, then 10.
        Assert.Equal([2, 3, 1], LibrarySort.Sort(items, LibraryOrder.Added).Select(item => item.Id));
        // "drama / Action" splits on the slash, and the genres merge without regard to case.
        Assert.Equal(["Action", "Drama"], LibrarySort.Genres(items));
        Assert.Equal([1, 3], LibrarySort.Filter(items, " DRAMA ").Select(item => item.Id));

        // Live keeps its channel-number order and no genre whatever is asked; movie choices are
        // trimmed and case-folded.
        Assert.Equal(new LibraryChoice(LibraryOrder.Number, ""), LibrarySort.Choice(ContentType.Live, "rating", "Drama"));
        Assert.Equal(new LibraryChoice(LibraryOrder.Year, "Drama"), LibrarySort.Choice(ContentType.Movie, " YEAR ", " Drama "));
        Assert.Equal(LibraryOrder.Added, LibrarySort.Parse(null, ContentType.Series));
    }

    [Fact]
    public void TitlesAreCleanedAndLabelled()
    {
        Assert.Equal(("Drive", "2023"), TitleInfo.Split("Drive HD (2023)"));
        Assert.Equal("Title", TitleCleaner.Clean("[4K] EN - Title"));
        Assert.Equal("Pilot", EpisodeTitles.Clean("Desert Roads - S01E01 - Pilot", "desert roads"));
        Assert.Equal("S02E05", EpisodeLabels.Code(2, 5));
        Assert.Equal("S2:E5", EpisodeLabels.ShortCode(2, 5));
        Assert.Equal((2, 5), EpisodeLabels.SeasonAndEpisode("S02E05 - Pilot"));
        // Digits of another script are no code and no season, and never a crash.
        Assert.Null(EpisodeLabels.SeasonAndEpisode("S02E٠٥ - Pilot"));
        Assert.Equal("الموسم ٣", EpisodeLabels.ForCard("الموسم ٣", "Show", arabic: true));
        Assert.Equal("Continue: S1 · E5", DetailLabels.SeriesPrimary(SeriesPlayKind.Continue, 1, 5, false));
        Assert.Equal("تشغيل", DetailLabels.SeriesPrimary(SeriesPlayKind.Play, 1, 0, true));
        // 3,725,000 ms is 1 h 2 min 5 s.
        Assert.Equal("1:02:05", DetailLabels.Clock(3_725_000));
        // 10,000 ms left still shows as 1 minute.
        Assert.Equal(1, DetailLabels.MinutesLeft(10_000));
        Assert.EndsWith("…", PosterPlaceholder.Caption(new string('a', 30) + " " + new string('b', 30)));
        // The first usable http address wins after trimming; "n/a", "0" and the ftp address are
        // skipped.
        Assert.Equal("http://img/a.png", ArtworkUrl.First("n/a", " 0 ", "ftp://img/x", " http://img/a.png "));
        Assert.Equal("movie:7", CatalogKeys.MovieKey(7));
        // The release suffix is matched after " | " in any case, but not after a hyphen.
        Assert.Matches(SubtitleTextSanitizer.ReleaseSuffixRegex(), "Title | hd");
        Assert.DoesNotMatch(SubtitleTextSanitizer.ReleaseSuffixRegex(), "Title-HD");
    }

    [Fact]
    public void ATrailerFieldBecomesALinkAndThePreviewPage()
    {
        // A bare video id becomes a watch address; a lookalike host is refused.
        Assert.Equal("https://www.youtube.com/watch?v=JzMp1ZJmBdY", TrailerLink.Parse(" JzMp1ZJmBdY ")!.AbsoluteUri);
        Assert.Equal("JzMp1ZJmBdY", TrailerLink.VideoIdOf("http://youtu.be/JzMp1ZJmBdY"));
        Assert.Null(TrailerLink.Parse("https://notyoutube.com/watch?v=JzMp1ZJmBdY"));
        // With no trailer field, a search for the title is made from the name without its "EN - "
        // prefix.
        Assert.Equal("https://www.youtube.com/results?search_query=FR%20%7C%20X%20trailer", TrailerLink.For("", "EN - FR | X")!.AbsoluteUri);

        // Reduced motion gives no video to autoplay.
        Assert.Null(TrailerPreview.VideoIdToPlay("JzMp1ZJmBdY", reduceMotion: true));
        // The embed autoplays muted, with "&" escaped for HTML.
        Assert.Contains("youtube-nocookie.com/embed/JzMp1ZJmBdY?autoplay=1&amp;mute=1", TrailerPreview.Page("JzMp1ZJmBdY"));
        // State text is trimmed, so " 1 " is Playing, "-2" Failed and null Other.
        Assert.Equal(TrailerState.Playing, TrailerPreview.StateOf(" 1 "));
        Assert.Equal(TrailerState.Failed, TrailerPreview.StateOf("-2"));
        Assert.Equal(TrailerState.Other, TrailerPreview.StateOf(null));
    }

    [Fact]
    public void ScrubThumbnailsPickTheSheetAndCell()
    {
        // Frames are 10 s apart, and each sheet holds 5 × 5 = 25 cells of 160 × 90, so three
        // sheets give frames 0 to 74.
        var sheets = new ThumbSheets(10, 160, 90, 5, 5, ["/t/0.jpg", "/t/1.jpg", "/t/2.jpg"]);
        // 25,000 ms over 10 s per frame gives frame 2.
        Assert.Equal(2, sheets.FrameIndex(25_000, 0));
        // A position past the end is clamped to the last frame, 74.
        Assert.Equal(74, sheets.FrameIndex(long.MaxValue, 0));
        Assert.Equal(1, sheets.SheetIndex(31));
        // Frame 31 is cell 6 of sheet 1, so column 1 and row 1 give x 160 and y 90.
        Assert.Equal((160, 90, 160, 90), sheets.Cell(31));
        // Frame 3 at 2.5 s per frame starts at 7,500 ms.
        Assert.Equal(7_500, new ThumbSheets(2.5, 160, 90, 5, 5, ["/a"]).FrameTimeMs(3));
        Assert.Equal("http://cdn.example/t/1.jpg", sheets.SheetUrl("cdn.example/", 1));
        // Sheet 3 is past the three listed sheets, so no address is given.
        Assert.Null(sheets.SheetUrl("cdn.example", 3));
        // One sheet given as a full address on another host makes Parse reject the whole
        // description.
        using var hostile = System.Text.Json.JsonDocument.Parse("""{"interval":10,"width":160,"height":90,"columns":5,"rows":5,"sheets":["a.jpg","https://evil/x.jpg"]}""");
        Assert.Null(ThumbSheets.Parse(hostile.RootElement));
    }
}
