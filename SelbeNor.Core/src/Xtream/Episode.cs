namespace SelbeNor.Core.Xtream;

/// <summary>
/// A skippable marker span within an episode, in seconds.
/// </summary>
public readonly record struct IntroRange(double StartSeconds, double EndSeconds)
{
    /// <summary>
    /// Rounds to the nearest millisecond rather than truncating: 12.3456 s gives 12346 ms.
    /// </summary>
    public long StartMs => (long)Math.Round(StartSeconds * 1000.0);
    public long EndMs => (long)Math.Round(EndSeconds * 1000.0);

    /// <summary>
    /// Rejects missing, inverted, negative or non-finite ranges.
    /// </summary>
    public static IntroRange? From(double? start, double? end)
    {
        if (start is not { } s || end is not { } e)
            return null;
        // Equal start and end are rejected along with inverted ones, so every range built here
        // covers a positive span.
        if (!double.IsFinite(s) || !double.IsFinite(e) || s < 0 || e < 0 || e <= s)
            return null;
        return new IntroRange(s, e);
    }
}

public sealed record Episode(
    int Id,
    int Season,
    int Number,
    string Title,
    string Extension,
    string ImageUrl,
    string Plot,
    int DurationSeconds)
{
    // Optional enrichment; unset when the provider does not supply it.
    public IntroRange? Intro { get; init; }
    public IntroRange? Recap { get; init; }

    /// <summary>
    /// Where the credits roll begins, if known.
    /// </summary>
    public double? CreditsStartSeconds { get; init; }

    /// <summary>
    /// Thumbnail strips backing the scrub bar's hover preview, if available.
    /// </summary>
    public ThumbSheets? Thumbs { get; init; }
}
