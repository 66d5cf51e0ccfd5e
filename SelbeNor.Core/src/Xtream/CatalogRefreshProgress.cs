namespace SelbeNor.Core.Xtream;

/// <summary>How far a catalog refresh has gone.</summary>
public sealed record CatalogRefreshProgress(int CompletedSections, ContentType? Section);
