namespace SelbeNor.Core.Xtream;

using System.Text.RegularExpressions;

// Two hygiene rules the provider feeds need and no episode row should repeat:
//  - strip a leading "<SeriesName> - " when the episode title repeats its own series, and
//  - never let a generic "Episode 12" become the row text (an empty title is returned instead).
public static class EpisodeTitles
{
    public static string Clean(string title, string showName)
    {
        var cleaned = Whitespace.Replace(title ?? "", " ").Trim();
        var series = Whitespace.Replace(showName ?? "", " ").Trim();
        // Case-insensitive prefix match that ends at a word boundary. Any separator left behind is
        // trimmed by the steps below.
        if (series.Length > 0 && cleaned.StartsWith(series, StringComparison.OrdinalIgnoreCase)
            && (cleaned.Length == series.Length || !char.IsLetterOrDigit(cleaned[series.Length])))
            cleaned = cleaned[series.Length..];
        // The title can ALSO carry the episode's own code ("S1E3 - Start"), and a double
        // separator ("- -") left behind collapses — one clean title line reads as
        // one separator.
        cleaned = EpisodeCode.Replace(cleaned, " ");
        cleaned = Whitespace.Replace(cleaned, " ")
            .Trim(' ', '-', '–', '—', '_', '.', ':', '|');
        // "A -  - B" becomes "A - B", and separators left at either end are trimmed again.
        cleaned = Regex.Replace(cleaned, @"\s*[-–—|:]\s*[-–—|:]\s*", " - ").Trim(' ', '-', '–', '—', '|', ':');
        // A title that is only the series name also becomes empty.
        if (GenericEpisode.IsMatch(cleaned) || cleaned.Equals(series, StringComparison.OrdinalIgnoreCase)) return "";
        return cleaned;
    }

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches "S1E3" and "S1 E3" as well as the "1x5" style.
    /// </summary>
    private static readonly Regex EpisodeCode = new(@"\b[Ss]\d{1,3}\s*[Ee]\d{1,4}\b|\b\d{1,2}x\d{1,3}\b", RegexOptions.Compiled);
    private static readonly Regex GenericEpisode = new(@"^(episode|ep\.?|e)\s*\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
