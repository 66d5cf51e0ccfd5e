using System.Globalization;
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

// What the list shows as a movie's name and year. A listing's `name` is the title plus tags -
// a release year, resolution, codec, country, language - joined with assorted separators.
//
// The year is pulled out of the end of the cleaned name when it is wrapped in brackets
// (`Die Hard (1988)`) or follows a dash or pipe (`Title - 2025`), and only when it is 19xx or
// 20xx; the title is what stands in front of it.
public static partial class TitleInfo
{
    /// <summary>
    /// TitleCleaner leaves digit-only brackets in place, so `(1988)` is still there to be found. A
    /// dash or pipe needs whitespace before it, so in `Title-2025` the year stays part of the
    /// title.
    /// </summary>
    [GeneratedRegex(@"^(?<title>.*?)\s*(?:[\(\[](?<year>(?:19|20)\d{2})[\)\]]|\s[-–|]\s*(?<year>(?:19|20)\d{2}))\s*$")]
    private static partial Regex TrailingYear();

    // The name is the part in front of the year tag, cleaned again. A name whose only content
    // is the year is kept whole rather than shown empty.
    public static (string Title, string Year) Split(string name)
    {
        string cleaned = TitleCleaner.Clean(name);
        Match match = TrailingYear().Match(cleaned);
        if (!match.Success)
        {
            return (cleaned, "");
        }
        // Tags between the title and the year can only be reached now. Example: `Drive HD (2023)`
        // gives `Drive` and `2023`.
        string title = TitleCleaner.Clean(match.Groups["title"].Value);
        // Example: `(2023)` on its own gives `(2023)` and `2023`.
        return title.Length > 0 ? (title, match.Groups["year"].Value) : (cleaned, match.Groups["year"].Value);
    }

    public static string Clean(string name) => Split(name).Title;

    // The release is the first four digits of the listing's date: panels send it as `2016-01-06`,
    // and the odd one as a bare `2016`.
    public static string YearOf(string? releaseDate)
    {
        string text = (releaseDate ?? "").Trim();
        // NumberStyles.None refuses signs and spaces. Example: `2016-01-06` gives `2016`. Only
        // years from 1801 to 2199 pass.
        return text.Length >= 4
            && int.TryParse(text[..4], NumberStyles.None, CultureInfo.InvariantCulture, out int year)
            && year is > 1800 and < 2200
            ? text[..4]
            : "";
    }

    // A rating only counts when it is above 0 and at most 100; panels emit 0 for "not rated".
    public static double Rating(string? rating)
    {
        // A decimal comma is read as a point, so `7,5` gives 7.5.
        return double.TryParse((rating ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && value is > 0 and <= 100 ? value : 0;
    }

    // Provider listings carry the runtime in assorted shapes: a bare count of
    // minutes (`"101"`) or seconds (`"7380"`), `m:ss` or `h:mm:ss`, or a
    // trailing label (`"6720s"`). All are reduced to whole minutes; an
    // unreadable value passes through so the badge still shows something.
    public static string FormatDuration(string? duration, Func<int, string>? format = null)
    {
        string text = (duration ?? "").Trim();
        if (text.Length == 0)
        {
            return "";
        }

        int totalMinutes;
        string[] parts = text.Split(':');
        if (parts.Length is 2 or 3 && parts.All(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            int[] fields = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            // With two fields the first is minutes and the seconds are dropped, so `95:30` is 95
            // minutes. With three fields seconds are also dropped, so `1:42:10` is 102 minutes.
            totalMinutes = parts.Length == 3
                ? fields[0] * 60 + fields[1]
                : fields[0];
        }
        else
        {
            // Only leading ASCII digits count: `6720s` is 112 minutes and `101 min` is 101. Text
            // starting with anything else is returned unchanged.
            string digits = new(text.TakeWhile(char.IsAsciiDigit).ToArray());
            if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            {
                return text;
            }
            // Above ten hours the count is taken for seconds: 7380 is 123 minutes.
            totalMinutes = number > 600 ? number / 60 : number;
        }

        return (format ?? FormatMinutes)(totalMinutes);
    }

    public static string FormatMinutes(int minutes)
    {
        // Zero or negative minutes give an empty badge. Example: 125 gives `2h 5m`.
        if (minutes <= 0)
        {
            return "";
        }
        int h = minutes / 60;
        int m = minutes % 60;
        return h > 0 ? m > 0 ? $"{h}h {m}m" : $"{h}h" : $"{m}m";
    }
}
