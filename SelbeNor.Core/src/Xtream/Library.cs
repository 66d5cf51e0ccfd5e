namespace SelbeNor.Core.Xtream;

/// <summary>A type's categories, items, and category names.</summary>
public sealed record Library(
    ContentType Type,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<MediaItem> Items,
    IReadOnlyDictionary<string, string> CategoryNames);
