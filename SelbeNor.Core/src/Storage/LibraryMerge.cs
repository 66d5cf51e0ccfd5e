using System.Linq;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

/// <summary>What the library merge adds to the library.</summary>
public static class LibraryMerge
{
    /// <summary>Whether a remote change beats the local one: the newer wins, and on a tie
    /// a remote removal wins over a local entry that is not removed.</summary>
    public static bool RemoteWins(LibrarySyncEntry remote, long? localAt, bool localDeleted)
    {
        // With no local time the remote always wins. On a tie at 100, a remote removal beats a
        // kept local entry, but a kept remote entry loses to a local removal.
        if (localAt is { } at && remote.UpdatedAt <= at)
            return remote.UpdatedAt == at && remote.Deleted && !localDeleted;
        return true;
    }

    /// <summary>Favourites missing from the loaded catalogue, as items built from their
    /// details, most recently changed first.</summary>
    public static List<MediaItem> MissingFavorites(
        ContentType type, string source, Library? catalog,
        IEnumerable<(int Id, FavoriteDetails? Details, long ChangedAt)> favorites,
        string untitled)
    {
        var missing = new List<MediaItem>();
        HashSet<int>? have = null;
        foreach (var (id, details, _) in favorites.OrderByDescending(favorite => favorite.ChangedAt))
        {
            // Built only once a favourite is present. A catalogue is then required.
            have ??= catalog!.Items
                .Select(item => item.Id).ToHashSet();
            // Ids of zero or below are skipped.
            if (id <= 0 || have.Contains(id)) continue;
            // An unknown extension becomes "ts" for live items and "mp4" for everything else.
            var extension = details?.Extension is { Length: > 0 } known ? known
                : type == ContentType.Live ? "ts" : "mp4";
            // A blank title shows the untitled text given.
            missing.Add(new MediaItem(type, id, details?.Title is { Length: > 0 } title ? title : untitled,
                CatalogMerge.CategoryId(source, details?.CategoryId ?? ""), details?.ImageUrl ?? "",
                extension, "", 0) { Source = source });
        }
        return missing;
    }

    /// <summary>The sections whose loaded catalogue lacks a favourite added elsewhere.
    /// Each change is asked for once.</summary>
    public static IReadOnlySet<ContentType> SectionsLacking(
        IEnumerable<LibrarySyncEntry> changes, Func<ContentType, Library?> catalog,
        ISet<string> asked)
    {
        var needed = new HashSet<ContentType>();
        foreach (var change in changes)
        {
            if (change.Kind != LibrarySyncEntry.FavoriteKind || change.Deleted) continue;
            if (LibrarySyncEntry.ContentTypeOf(change.Type) is not { } type) continue;
            // A section with no catalogue loaded is not asked for, nor is one already holding the
            // item.
            if (catalog(type) is not { } library || library.Items.Any(item => item.Id == change.Id)) continue;
            // The key is recorded only after the other checks pass. Shared through asked, a change
            // is not asked for again on later calls, even if the item is still missing.
            if (asked.Add(change.Key)) needed.Add(type);
        }
        return needed;
    }
}

/// <summary>What the library sync carries for one item; empty means unknown.</summary>
public sealed class FavoriteDetails
{
    /// <summary>The details a catalogue item itself can carry.</summary>
    public static FavoriteDetails Of(MediaItem item)
    {
        // Keeps only the part after the last '~': "a~b~7" gives "7". An id without '~' is kept
        // whole.
        var at = item.CategoryId.LastIndexOf(CatalogMerge.Separator);
        return new FavoriteDetails
        {
            Title = item.Name,
            ImageUrl = item.ImageUrl,
            CategoryId = at < 0 ? item.CategoryId : item.CategoryId[(at + 1)..],
            Extension = item.Extension
        };
    }
    /// <summary>Shown for the item.</summary>
    public string Title { get; set; } = "";
    /// <summary>The item's image address.</summary>
    public string ImageUrl { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public string Extension { get; set; } = "";

    /// <summary>Takes the non-empty fields of a remote change; reports whether anything
    /// changed. A removal changes nothing, and a field never goes blank.</summary>
    public bool Take(LibrarySyncEntry remote)
    {
        if (remote.Deleted) return false;
        var changed = false;
        void ApplyIfChanged(string value, string current, Action<string> assign)
        {
            // An empty value never overwrites, so a field never goes blank.
            if (value.Length == 0 || value == current) return;
            assign(value);
            changed = true;
        }
        ApplyIfChanged(remote.Title, Title, value => Title = value);
        ApplyIfChanged(remote.ImageUrl, ImageUrl, value => ImageUrl = value);
        ApplyIfChanged(remote.CategoryId, CategoryId, value => CategoryId = value);
        ApplyIfChanged(remote.Extension, Extension, value => Extension = value);
        return changed;
    }
}
