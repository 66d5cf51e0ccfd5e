namespace SelbeNor.Core.Xtream;

/// <summary>How catalog entries are matched up.</summary>
public static class CatalogKeys
{
    /// <summary>
    /// The prefix keeps equal ids of different kinds apart: movie 5 is "movie:5", while episode 5
    /// is "episode:5". An unknown category id or a blank name falls back to "Uncategorized".
    /// </summary>
    public static string MovieKey(int id) => "movie:" + id;

    public static string EpisodeKey(int id) => "episode:" + id;

    public static string ShowKey(int id) => "show:" + id;

    /// <summary>An item's category name, with a fallback.</summary>
    public static string CategoryName(IReadOnlyDictionary<string, string> categoryNames, MediaItem item) =>
        categoryNames.TryGetValue(item.CategoryId, out var name) && !string.IsNullOrWhiteSpace(name) ? name : "Uncategorized";
}
