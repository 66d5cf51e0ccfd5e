namespace SelbeNor.Core.Xtream;

/// <summary>
/// Records compare Alternates by list reference, not contents, so cards holding equal copies in
/// separate lists are unequal. Copies, CopyFrom and Is check this card before its alternates, so a
/// duplicated source resolves to this card.
/// </summary>
public sealed record MediaItem(
    ContentType Type,
    int Id,
    string Name,
    string CategoryId,
    string ImageUrl,
    string Extension,
    string Rating,
    long AddedAt)
{
    // Optional enrichment fields; empty or zero when not set.
    public int Number { get; init; }
    public string Genre { get; init; } = "";
    public int Year { get; init; }
    public int CollectionId { get; init; }
    public string CollectionName { get; init; } = "";

    /// <summary>
    /// Which provider catalog this card came from.
    /// </summary>
    public string Source { get; init; } = "";

    /// <summary>
    /// The same release as it exists on the other sources. Id and Extension
    /// describe this card's own copy; Copies picks between them by source.
    /// </summary>
    public IReadOnlyList<MediaItem> Alternates { get; init; } = Array.Empty<MediaItem>();

    /// <summary>
    /// Every playable copy of the title, this card's own copy first.
    /// </summary>
    public IEnumerable<MediaItem> Copies =>
        Alternates.Count == 0 ? new[] { this } : new[] { this }.Concat(Alternates);

    /// <summary>The copy a source actually serves.</summary>
    public MediaItem? CopyFrom(string source) => Copies.FirstOrDefault(c => c.Source == source);

    /// <summary>True when this card's copy (or any merged copy) is the given one.</summary>
    public bool Is(int id, string source) => Copies.Any(c => c.Id == id && c.Source == source);
}
