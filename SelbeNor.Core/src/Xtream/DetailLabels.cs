namespace SelbeNor.Core.Xtream;

using System.Globalization;
using SelbeNor.Core.Localization;

public static class DetailLabels
{
    /// <summary>
    /// Indexed by Month - 1.
    /// </summary>
    private static readonly string[] ArabicMonths = new[]
    {
        "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو",
        "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر",
    };

    public static string EpisodeShort(int season, int number, bool arabic)
    {
        // No episode number gives an empty code, and SeriesPrimary then shows the verb alone.
        if (number <= 0) return "";
        var n = number.ToString(CultureInfo.InvariantCulture);
        var s = season.ToString(CultureInfo.InvariantCulture);
        // A season of zero or less drops the season part, e.g. "E5" rather than "S0 · E5".
        if (arabic) return season <= 0 ? "الحلقة " + n : "م" + s + " · الحلقة " + n;
        return season <= 0 ? "E" + n : "S" + s + " · E" + n;
    }

    public static string SeriesPrimary(SeriesPlayKind kind, int season, int number, bool arabic)
    {
        var verb = kind switch
        {
            SeriesPlayKind.Continue => arabic ? "تابع" : "Continue",
            SeriesPlayKind.Again => arabic ? "إعادة المشاهدة" : "Play again",
            _ => arabic ? "تشغيل" : "Play",
        };
        var code = EpisodeShort(season, number, arabic);
        return code.Length == 0 ? verb : verb + ": " + code;
    }

    public static string ResumeFrom(long positionMs, bool arabic)
    {
        var clock = Clock(positionMs);
        return arabic ? "استكمال من " + clock : "Resume from " + clock;
    }

    public static string Clock(long ms)
    {
        // Negative positions clamp to zero. 125,000 ms gives "2:05" and 3,725,000 ms gives
        // "1:02:05".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    // Rounded to the nearest minute, never below one: ten seconds left is "1 minute left", never "0 left".
    public static int MinutesLeft(long remainingMs) =>
        remainingMs <= 0 ? 0 : (int)Math.Min(int.MaxValue, Math.Max(1, (remainingMs + 30_000) / 60_000));

    // "50 min · 32 min left" — runtime then left, hidden axes skipped so a caption
    // never renders a stray separator.
    public static string EpisodeMeta(int durationSeconds, long remainingMs, bool arabic)
    {
        var parts = new List<string>(2);
        // Whole minutes, floored but never below one, so 90 s gives 1.
        if (durationSeconds > 0) parts.Add(Minutes(Math.Max(1, durationSeconds / 60), arabic));
        if (remainingMs > 0)
        {
            var left = Minutes(MinutesLeft(remainingMs), arabic);
            parts.Add(arabic ? "باقي " + left : left + " left");
        }
        return string.Join(" · ", parts);
    }

    // The facts separator: a middle dot with air around it, wrapped in right-to-left
    // marks for Arabic. Empty facts are skipped: no stray separators.
    public static string JoinFacts(IEnumerable<string> facts, bool arabic) =>
        string.Join(arabic ? "\u200F  ·  \u200F" : "  ·  ", facts.Where(fact => !string.IsNullOrWhiteSpace(fact)));

    // Days within the last week read relative; older days read as a plain
    // date so a stale entry never says "236 days ago".
    public static string LastWatched(DateTimeOffset when, DateTimeOffset now, bool arabic)
    {
        // Both sides are compared as local calendar days, so 23:50 yesterday against 00:10 today
        // reads "Yesterday".
        var day = when.ToLocalTime().Date;
        var days = (now.ToLocalTime().Date - day).Days;
        // Timestamps later than now also read "Today".
        if (days <= 0) return arabic ? "اليوم" : "Today";
        if (days == 1) return arabic ? "أمس" : "Yesterday";
        if (days < 7)
        {
            if (!arabic) return $"{days} days ago";
            // Two days takes the Arabic dual form instead of a number.
            return days == 2 ? "قبل يومين" : $"قبل {days} أيام";
        }
        return arabic
            ? $"{day.Day} {ArabicMonths[day.Month - 1]} {day.Year}"
            : day.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    private static string Minutes(int minutes, bool arabic) =>
        arabic ? UiLanguage.ArabicMinutes(minutes) : TitleInfo.FormatMinutes(minutes);
}
