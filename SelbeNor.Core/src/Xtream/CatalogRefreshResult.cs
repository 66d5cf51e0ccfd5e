namespace SelbeNor.Core.Xtream;

/// <summary>The outcome of refreshing every section of the catalogue together, see
/// <see cref="CatalogLibraryCache.RefreshAllAsync"/>.</summary>
/// <param name="UpdatedSections">How many per-section refreshes succeeded.</param>
/// <param name="Errors">Each section that failed, keyed by section, so one bad section does not
/// block the rest.</param>
public sealed record CatalogRefreshResult(
    int UpdatedSections,
    IReadOnlyDictionary<ContentType, string> Errors,
    IReadOnlyDictionary<ContentType, string>? ArabicErrors = null)
{
    /// <summary>The message for one section's failure, the Arabic one when the interface is in
    /// Arabic and one is known.</summary>
    public string ErrorFor(ContentType type, bool arabic) =>
        arabic && ArabicErrors is not null && ArabicErrors.TryGetValue(type, out var message) ? message
            : Errors.TryGetValue(type, out var english) ? english : "";
}
