using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Browse;

/// <summary>
/// How a grid is ordered.
///
/// <para>Rating and year are text from the provider, partly empty, and graded on
/// different scales (0-10 vs 0-100). A sort that guesses wrong reads as a bug, so
/// the number is parsed once, here, and nothing else touches the raw field.</para>
/// </summary>
public static partial class LibrarySort
{
    /// <summary>What is offered, per section. Live has nothing to be best at
    /// ranking — a channel has no year and no rating, so those would sort by
    /// nothing at all.</summary>
    private static readonly LibraryOrder[] LiveOrders =
    [
        LibraryOrder.Number, LibraryOrder.Name, LibraryOrder.Added,
    ];

    private static readonly LibraryOrder[] TitleOrders =
    [
        LibraryOrder.Added, LibraryOrder.Rating, LibraryOrder.Year, LibraryOrder.Name,
    ];

    public static IReadOnlyList<LibraryOrder> Orders(ContentType type) =>
        type == ContentType.Live ? LiveOrders : TitleOrders;

    /// <summary>
    /// Each list's first entry is the section default: Number for live, Added for movies and
    /// series.
    /// </summary>
    public static LibraryOrder DefaultOrder(ContentType type) => Orders(type)[0];

    /// <summary>Genres are a property of movies and series, not of channels.</summary>
    public static bool Filters(ContentType type) => type != ContentType.Live;

    /// <summary>
    /// The lowercase enum name, such as "added". Renaming a member changes which keys Parse
    /// accepts.
    /// </summary>
    public static string Key(LibraryOrder order) => order.ToString().ToLowerInvariant();

    /// <summary>
    /// A null, unknown or section-foreign key (for example "rating" on live) falls back to the
    /// default order.
    /// </summary>
    public static LibraryOrder Parse(string? key, ContentType type) =>
        Orders(type).FirstOrDefault(order =>
            string.Equals(Key(order), key?.Trim(), StringComparison.OrdinalIgnoreCase), DefaultOrder(type));

    /// <summary>
    /// Live always gets an empty genre, so a genre carried over from another section never filters
    /// channels.
    /// </summary>
    public static LibraryChoice Choice(ContentType type, string? order, string? genre) =>
        new(Parse(order, type), Filters(type) ? (genre ?? "").Trim() : "");

    /// <summary>The query-string name of a section, for links that point at it.</summary>
    public static string SectionKey(ContentType type) => type switch
    {
        ContentType.Live => "live",
        ContentType.Movie => "movie",
        _ => "series",
    };

    /// <summary>
    /// Order by title, ignoring the language tags some providers prepend.
    ///
    /// <para>A playlist carries titles such as "EN- The Last of Us" and
    /// "TR- Severance"; sorted by their first letter they cluster by prefix rather
    /// than by name. A tag is two or three Latin letters followed by a dash, pipe or
    /// colon and a space — genuine titles that merely contain a word such as "GEM-Club"
    /// survive, because no space follows their separator.</para>
    /// </summary>
    public static string SortName(string? title) =>
        LanguageTag().Replace((title ?? "").Trim(), "", 1).Trim();

    /// <summary>
    /// Groups into which the Library page divides a provider's catalogue, in the
    /// order they first appear, each named once.
    /// </summary>
    public static IReadOnlyList<string> GenresOf(MediaItem item)
    {
        if (item.Genre.Length == 0) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var genres = new List<string>();
        // Also splits on the Arabic comma. Duplicates that differ only in case keep the first
        // spelling, so "Drama, Action / drama" gives Drama, Action.
        foreach (var piece in item.Genre.Split(GenreSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (seen.Add(piece)) genres.Add(piece);
        }
        return genres;
    }

    /// <summary>The genres a collection can actually filter by, most common first.</summary>
    public static IReadOnlyList<string> Genres(IEnumerable<MediaItem> items)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
            foreach (var genre in GenresOf(item))
            {
                // The first spelling met names the group, and counts add up across case variants.
                names.TryAdd(genre, genre);
                counts[genre] = counts.GetValueOrDefault(genre) + 1;
            }
        // Equal counts fall back to a case-insensitive ordinal name order, so the list is the same
        // between calls.
        return names.Keys
            .OrderByDescending(key => counts[key])
            .ThenBy(key => key.ToLowerInvariant(), StringComparer.Ordinal)
            .Select(key => names[key])
            .ToList();
    }

    public static bool HasGenre(MediaItem item, string? genre)
    {
        var wanted = (genre ?? "").Trim();
        // An empty or blank genre matches every item.
        return wanted.Length == 0 || GenresOf(item).Any(each =>
            string.Equals(each, wanted, StringComparison.OrdinalIgnoreCase));
    }

    public static List<MediaItem> Filter(IEnumerable<MediaItem> items, string? genre) =>
        items.Where(item => HasGenre(item, genre)).ToList();

    /// <summary>
    /// <b>TR- </b>, <b>EN: </b>, <b>FA | </b>. Only short ASCII letters count,
    /// so an Arabic title or one beginning with a full word is left alone.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]{2,3}\s*[-|:]\s+")]
    private static partial Regex LanguageTag();

    /// <summary>Sorts from the first letter, capital or not, and ignores combining
    /// marks, so Arabic titles group sensibly instead of by codepoint.</summary>
    public static readonly StringComparer NameComparer =
        StringComparer.Create(CultureInfo.InvariantCulture,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace
            | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);

    /// <summary>Genre lists come separated by commas, slashes or pipes.</summary>
    private static readonly char[] GenreSeparators = [',', '/', '،', '|'];

    public static List<MediaItem> Sort(IEnumerable<MediaItem> items, LibraryOrder order) =>
        Sort(items, item => item, order);

    public static List<T> Sort<T>(IEnumerable<T> items, Func<T, MediaItem> item, LibraryOrder order)
    {
        // The input is never reordered, because every branch returns a new list. OrderBy is
        // stable, so ties keep their incoming order.
        var list = items as IList<T> ?? items.ToList();

        return order switch
        {
            // A 47 on a 0-100 scale does not outrank a 9.8.
            LibraryOrder.Rating => list
                .OrderByDescending(entry => RatingOf(item(entry)))
                .ThenByDescending(entry => item(entry).AddedAt)
                .ToList(),
            // Unknown years sit at the end rather than jumping above 2025.
            LibraryOrder.Year => list
                .OrderBy(entry => YearOf(item(entry)) == 0 ? 1 : 0)
                .ThenByDescending(entry => YearOf(item(entry)))
                .ThenByDescending(entry => item(entry).AddedAt)
                .ToList(),
            LibraryOrder.Name => list
                .OrderBy(entry => SortName(item(entry).Name), NameComparer)
                .ToList(),
            LibraryOrder.Added => list
                .OrderByDescending(entry => item(entry).AddedAt)
                .ToList(),
            // LibraryOrder.Number is the order the provider sent, which LINQ preserves.
            _ => list.ToList(),
        };
    }

    /// <summary>The rating scaled to 0-10, whatever the provider's own scale was.</summary>
    public static double RatingOf(MediaItem item)
    {
        var value = TitleInfo.Rating(item.Rating);
        // Anything above 10 is taken as a 0-100 score, so 47 becomes 4.7 and ranks below 9.8.
        return value > 10 ? value / 10 : value;
    }

    public static int YearOf(MediaItem item)
    {
        if (item.Year > 0) return item.Year;
        // NumberStyles.None accepts bare digits only, with no sign or spaces. Anything else gives
        // 0, which sorts as unknown.
        return int.TryParse(TitleInfo.Split(item.Name).Year, NumberStyles.None,
            CultureInfo.InvariantCulture, out var year) ? year : 0;
    }
}
