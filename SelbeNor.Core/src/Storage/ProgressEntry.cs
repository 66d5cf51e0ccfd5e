namespace SelbeNor.Core.Storage;

/// <summary>One saved viewing, as <see cref="WatchProgressStore"/> hands it out.</summary>
public sealed record ProgressEntry(
    string Key,
    long PositionMs,
    long DurationMs,
    DateTimeOffset UpdatedAt,
    string Title,
    string Subtitle,
    string ImageUrl,
    int SeriesId,
    string Extension,
    bool Hidden,
    DateTimeOffset? WatchedAt)
{
    /// <summary>Where playing resumes; zero below the threshold or once finished.</summary>
    public long ResumeMs => WatchProgressStore.ResumePoint(PositionMs, DurationMs);

    /// <summary>At least 95% of a known duration.</summary>
    public bool IsFinished => WatchProgressStore.IsFinishedAt(PositionMs, DurationMs);
}
