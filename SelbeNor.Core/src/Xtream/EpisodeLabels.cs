namespace SelbeNor.Core.Xtream;

using System.Globalization;
using System.Text.RegularExpressions;

// The one spelling every episode label agrees on. A code never doubles the language's
// own letter prefix, and a show name left in the title or a generic "Episode" word
// never reaches the viewer.
public static class EpisodeLabels
{
    /// <summary>
    /// Optional S plus 1–3 digits, required E plus 1–4 digits not followed by another digit, then
    /// an optional separator. "S02E05 - Pilot" gives 2, 5 and rest "Pilot". "E12345" does not
    /// match, and neither do digits of another script, which int.Parse would refuse.
    /// </summary>
    private static readonly Regex LeadingCode = new(
        @"^\s*(?:[Ss]([0-9]{1,3})\s*)?[Ee]([0-9]{1,4})(?!\d)\s*(?:[·•|:\-–—]\s*)?",
        RegexOptions.Compiled);

    /// <summary>
    /// Zero-padded: (2, 5) gives "S02E05", and 123 stays "E123".
    /// </summary>
    public static string Code(int season, int number)
    {
        if (number <= 0) return "";
        return season <= 0
            ? $"E{number:00}"
            : $"S{season:00}E{number:00}";
    }

    // The subtitle half of an episode card: code first, then the cleaned title,
    // with a show name left inside the title and generic episode wording removed.
    public static string ForCard(string subtitle, string showName, bool arabic)
    {
        var (code, season, title) = Parse(subtitle, showName);
        if (code.Length > 0 && title.Length > 0) return code + " · " + title;
        if (code.Length > 0) return code;
        if (title.Length > 0) return title;
        // Reached only for a "Season N" title that Parse emptied, or a subtitle with no code and
        // no title.
        if (season > 0) return (arabic ? "الموسم " : "Season ") + season.ToString(CultureInfo.InvariantCulture);
        return arabic ? "حلقة" : "Episode";
    }

    /// <summary>
    /// Unpadded, with a colon: (2, 5) gives "S2:E5" and (0, 5) gives "E5".
    /// </summary>
    public static string ShortCode(int season, int number)
    {
        if (number <= 0) return "";
        return season <= 0
            ? "E" + number.ToString(CultureInfo.InvariantCulture)
            : "S" + season.ToString(CultureInfo.InvariantCulture) + ":E"
              + number.ToString(CultureInfo.InvariantCulture);
    }

    // Overlay/pause label for the NEXT episode: its own code ("S2:E5") when it has one,
    // else its cleaned title — never the raw "Episode 5 - 1x5" feed string.
    public static string UpNext(Episode? next, string showName, bool arabic)
    {
        var code = next is null ? "" : ShortCode(next.Season, next.Number);
        // A next episode with a number always shows its code, and the title is used only without
        // one.
        var body = code.Length > 0 ? code : EpisodeTitles.Clean(next?.Title ?? "", showName);
        if (body.Length == 0) return arabic ? "الحلقة التالية" : "Next episode";
        return arabic ? "التالي: " + body : "Up next: " + body;
    }

    // One short line for the episode a player is showing — "S2 · E5" (or "م2 · ح5")
    // plus the cleaned title, show name and generic episode words stripped exactly
    // like the rail cards.
    public static string CodeLine(int season, int number, string title, string showName, bool arabic)
    {
        var code = new List<string>(3);
        // Season and number are added independently, so a numberless episode still shows "S2" (or
        // "م2").
        if (season > 0) code.Add((arabic ? "م" : "S") + season.ToString(CultureInfo.InvariantCulture));
        if (number > 0) code.Add((arabic ? "ح" : "E") + number.ToString(CultureInfo.InvariantCulture));
        var cleaned = EpisodeTitles.Clean(title, showName);
        // Only a non-empty result is passed to TitleCleaner.Clean, so an empty title adds no part.
        if (cleaned.Length > 0) cleaned = TitleCleaner.Clean(cleaned);
        if (cleaned.Length > 0) code.Add(cleaned);
        return string.Join(" · ", code);
    }

    // The same line built from a subtitle: "S2 · E5 · name" wherever the subtitle
    // starts with a code, and only the cleaned title otherwise.
    public static string CodeLine(string subtitle, string showName, bool arabic)
    {
        var line = (subtitle ?? "").Trim();
        var season = 0;
        var number = 0;
        var match = LeadingCode.Match(line);
        if (match.Success)
        {
            // The regex caps digits at 3 and 4, so int.Parse cannot overflow. A missing S group
            // means season 0.
            season = match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Drops the matched code and its separator so only the title text is cleaned.
            line = line[match.Length..];
        }
        return CodeLine(season, number, line, showName, arabic);
    }

    // One spelling for the transition countdown line everywhere it renders: "Next
    // episode in {0} s" / "الحلقة الجاية بعد {0} ثواني".
    public static string Countdown(int seconds, bool arabic)
    {
        // Negative counts show as 0.
        var value = Math.Max(0, seconds).ToString(CultureInfo.InvariantCulture);
        return arabic ? "الحلقة الجاية بعد " + value + " ثواني" : "Next episode in " + value + " s";
    }

    // Raw season/number of a leading code, null when the subtitle carries no season
    // and episode code or either is zero.
    public static (int Season, int Number)? SeasonAndEpisode(string? subtitle)
    {
        var match = LeadingCode.Match(subtitle ?? "");
        // An E-only code yields null even when its number is positive.
        if (!match.Success || !match.Groups[1].Success) return null;
        var season = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // "S00E05" and "S01E00" also yield null.
        return season > 0 && number > 0 ? (season, number) : null;
    }

    /// <summary>
    /// Code comes back padded, as "S02E05", unlike CodeLine's "S2 · E5".
    /// </summary>
    private static (string Code, int Season, string Title) Parse(string subtitle, string showName)
    {
        var rest = (subtitle ?? "").Trim();
        var code = "";
        var season = 0;
        var match = LeadingCode.Match(rest);
        if (match.Success)
        {
            season = match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            code = Code(season, int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            rest = rest[match.Length..];
        }
        var title = EpisodeTitles.Clean(rest, showName);
        // Checked only when no leading code matched.
        if (code.Length == 0 && Regex.Match(title, @"^(?:Season|الموسم)\s+([0-9]{1,3})$", RegexOptions.IgnoreCase) is { Success: true } seasonOnly)
        {
            // A season strip carries the season in its badge, not in its title.
            season = int.Parse(seasonOnly.Groups[1].Value, CultureInfo.InvariantCulture);
            title = "";
        }
        return (code, season, title);
    }
}
