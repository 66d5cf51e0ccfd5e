namespace SelbeNor.Core.Xtream;

using System.Text;

// Cross-source library assembly: takes a library per source and yields ONE library.
// Categories with the same normalized display name collapse into one, and category ids
// are composed as "{source-short-id}~{local-id}" so ids from different servers never
// collide. Items keep their own ids, take their source and merged category id, and a
// title seen again under a different source folds onto the existing card as an
// alternate. A single source with an empty id passes through unchanged. Pure: no wire,
// testable.
public static class CatalogMerge
{
    public const char Separator = '~';

    public static Library Merge(
        ContentType type,
        IReadOnlyList<(CatalogSource Source, Library Library)> parts)
    {
        // A lone part with an empty source id is returned as is, so no category or item is copied.
        if (parts.Count == 1 && parts[0].Source.Id.Length == 0)
            return parts[0].Library;          // no prefix, no dedup: the common case

        var categories = new List<Category>();
        var catNames = new Dictionary<string, string>();   // merged id → first-seen name
        // Keyed by Key(name). Empty keys are never stored, so a category whose name has no letters
        // or digits never merges.
        var byName = new Dictionary<string, string>(StringComparer.Ordinal);
        var items = new List<MediaItem>();
        var itemByName = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (src, lib) in parts)
        {
            // Raw local id → merged id, so each item resolves without composing twice.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in lib.Categories)
            {
                var key = Key(c.Name);
                // The first category seen under a name wins. Later ones with that name, from any
                // part including the same one, map onto its id.
                if (key.Length > 0 && byName.TryGetValue(key, out var existing))
                {
                    // TryAdd keeps the first mapping when a part repeats a local category id.
                    map.TryAdd(c.Id, existing);
                    continue;
                }
                var merged = CategoryId(src.Id, c.Id);
                map.TryAdd(c.Id, merged);
                if (key.Length > 0) byName[key] = merged;
                categories.Add(c with { Id = merged, Source = src.Id });
                catNames.TryAdd(merged, c.Name);
            }
            // Cross-source duplicates: when a title is seen again under a DIFFERENT
            // source, its copy is folded onto the existing card as an alternate instead
            // of showing the same title twice.
            var foldedThisPart = new HashSet<int>();
            foreach (var item in lib.Items)
            {
                // An item whose category the part never listed still gets a composed id, but no
                // Category entry is created for it.
                var merged = map.GetValueOrDefault(item.CategoryId) ?? CategoryId(src.Id, item.CategoryId);
                // The item instance is reused when neither source nor category changes.
                var m = item.Source == src.Id && item.CategoryId == merged ? item : item with { Source = src.Id, CategoryId = merged };
                var key = Key(m.Name);
                // Copies from the same source never fold. foldedThisPart.Add runs last, so it
                // records a card only when the other checks pass.
                if (key.Length > 0 && itemByName.TryGetValue(key, out var priorIndex)
                    && items[priorIndex].Source != src.Id && foldedThisPart.Add(priorIndex))
                {
                    // Only the FIRST duplicate per existing card per part folds; further
                    // copies from the same part become their own cards.
                    var old = items[priorIndex];
                    items[priorIndex] = old with
                    {
                        Alternates = [.. old.Alternates, m],
                    };
                    continue;
                }
                // TryAdd keeps the first card as the only fold target for this name.
                if (key.Length > 0) itemByName.TryAdd(key, items.Count);
                items.Add(m);
            }
        }
        return new Library(type, categories, items, catNames);
    }

    /// <summary>
    /// Example: source "0123456789abcdef" with category "7" gives "0123456789ab~7". An empty source
    /// keeps "7".
    /// </summary>
    public static string CategoryId(string source, string categoryId) =>
        source.Length == 0 ? categoryId : ShortId(source) + Separator + categoryId;

    public static string ShortId(string source) =>
        source.Length <= 12 ? source : source[..12];

    // Lowercase letters and digits only, collapsed separators — equal after a
    // provider flipped its title style from "English | العربية" to "English/العربية".
    public static string Key(string name)
    {
        var sb = new StringBuilder(name.Length);
        var pending = false;
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c)) // deliberately wider than ASCII a-z0-9
            {
                // Spaces go only between kept runs, so "  The-Office! " becomes "the office".
                if (pending && sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
                pending = false;
            }
            else
            {
                pending = true;
            }
        }
        return sb.ToString();
    }
}
