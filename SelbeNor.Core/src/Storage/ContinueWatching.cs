using System.Linq;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

/// <summary>One row of the Continue watching shelf.</summary>
/// <param name="Entry">The title to show and go back to.</param>
/// <param name="Next">The episode to resume into. Null when the entry in hand resumes
/// in place.</param>
public sealed record ContinueWatchingPick(ProgressEntry Entry, Episode? Next = null)
{
    /// <summary>True when the pick moves on to the next episode.</summary>
    public bool UpNext => Next is not null;
}

/// <summary>Continue watching picks.</summary>
public static class ContinueWatching
{
    /// <summary>True for an entry telling about an episode rather than a movie.</summary>
    public static bool IsEpisode(string key) => key.StartsWith("episode:", StringComparison.Ordinal);

    /// <summary>What the Continue watching shelf should offer, most recent first. Titles
    /// partway through resume where they stopped. A series whose latest episode is
    /// finished offers the one after, asked for through nextEpisode, and nothing once
    /// there is none. Titles taken off the shelf stay out until they are played again.</summary>
    public static IReadOnlyList<ContinueWatchingPick> Pick(
        IEnumerable<ProgressEntry> entries,
        int max = int.MaxValue,
        IReadOnlyDictionary<string, DateTimeOffset>? hidden = null,
        Func<ProgressEntry, Episode?>? nextEpisode = null)
    {
        var picks = new List<ContinueWatchingPick>();
        // Newest first, so the first entry met for each group below is that group's newest; ties
        // keep their input order.
        var newest = entries.OrderByDescending(entry => entry.UpdatedAt).ToList();
        // A group whose newest entry is hidden stays off the shelf.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var removed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in newest)
        {
            var key = GroupKey(entry);
            // Only the group's newest entry counts here. An older hidden entry does not hide a
            // group whose newest entry is visible.
            if (seen.Add(key) && entry.Hidden) removed.Add(key);
        }
        // The same set is reused by the second pass, which needs it empty.
        seen.Clear();

        foreach (var entry in newest)
        {
            // A max of zero or less gives an empty shelf.
            if (picks.Count >= max) break;
            var partial = entry.ResumeMs > 0;
            var finishedSeries = IsEpisode(entry.Key) && entry.IsFinished;
            // A finished movie, or an episode not yet started, never appears.
            if (!partial && !finishedSeries) continue;
            // The shelf is one row per series, the latest to be in progress or done.
            var key = GroupKey(entry);
            // The key is claimed before the hide checks. When the first qualifying entry of a
            // group is skipped, an older one never takes its place.
            if (!seen.Add(key)) continue;
            if (removed.Contains(key)) continue;
            // The group returns only when it is played after it was hidden; an entry stamped
            // exactly at the hide time stays off.
            if (hidden is not null && hidden.TryGetValue(key, out var stamp) && entry.UpdatedAt <= stamp) continue;
            // A partial pick resumes in place; a finished episode offers the next one, if any.
            if (partial) picks.Add(new ContinueWatchingPick(entry));
            else if (entry.SeriesId > 0)
            {
                // Without nextEpisode, a finished episode offers nothing. A finished episode
                // without a series id is never offered.
                var next = nextEpisode?.Invoke(entry);
                if (next is not null) picks.Add(new ContinueWatchingPick(entry, next));
            }
        }
        return picks;
    }

    /// <summary>The episode that follows the one given, ordered by season and episode
    /// number.</summary>
    public static Episode? NextEpisode(IEnumerable<Episode> episodes, int finishedEpisodeId)
    {
        var ordered = episodes.OrderBy(episode => episode.Season).ThenBy(episode => episode.Number).ToList();
        var index = ordered.FindIndex(episode => episode.Id == finishedEpisodeId);
        // An unknown id or the last episode gives null. Episodes sharing a season and number keep
        // their input order.
        return index >= 0 && index + 1 < ordered.Count ? ordered[index + 1] : null;
    }

    /// <summary>The key the shelf groups an entry under: episodes by series within their
    /// origin, or by show name when no series id is known; anything else by its own key.</summary>
    public static string GroupKey(ProgressEntry entry)
    {
        if (!IsEpisode(entry.Key)) return entry.Key;
        var at = entry.Key.IndexOf('@');
        // The origin is everything after the first '@'; a key without one has an empty origin.
        var origin = at >= 0 ? entry.Key[(at + 1)..] : "";
        // Episodes without a series id are grouped by show name.
        if (entry.SeriesId > 0) return $"series:{entry.SeriesId}@{origin}";
        var name = entry.Title.Trim();
        // The name is lowercased, so titles differing only in case group together. A blank title
        // falls back to the entry's own key so untitled shows never merge.
        return name.Length > 0 ? $"show:{name.ToLowerInvariant()}@{origin}" : entry.Key;
    }

    /// <summary>Takes a title off the Continue watching shelf. An episode takes its whole
    /// series with it.</summary>
    public static void Remove(WatchProgressStore store, ProgressEntry entry)
    {
        // Hides the newest entry of the group, so the whole group stays off the shelf.
        var group = GroupKey(entry);
        // Falls back to the given entry when the store holds nothing in its group.
        var newest = store.Entries().Where(other => GroupKey(other) == group)
                .MaxBy(other => other.UpdatedAt) ?? entry;
        // When SetHidden gives no time, the entry's own time stamps the hide.
        var at = store.SetHidden(newest.Key) ?? entry.UpdatedAt;
        store.HideFromContinue(group, at);
    }

    /// <summary>Removes one entry from the history. Returns how many went; a key no
    /// longer in the store does not count.</summary>
    public static int RemoveFromHistory(WatchProgressStore store, string key) =>
        store.Remove(key) ? 1 : 0;

    /// <summary>Removes every episode of a series within one origin - matched by its
    /// series id, or by its title for entries that carry none.</summary>
    public static int RemoveSeriesFromHistory(WatchProgressStore store, int seriesId, string origin, string showName = "")
    {
        var name = showName.Trim();
        var removed = 0;
        foreach (var entry in store.Entries())
        {
            // The origin must match exactly; the same series under another origin is kept.
            if (!IsEpisode(entry.Key) || origin != Origin(entry.Key)) continue;
            // && binds tighter than ||. A title match applies only to entries without a series id,
            // and an empty showName matches nothing.
            var match = seriesId > 0 && entry.SeriesId == seriesId
                || entry.SeriesId <= 0 && name.Length > 0 && string.Equals(entry.Title.Trim(), name, StringComparison.OrdinalIgnoreCase);
            // Counts only the keys the store reports as removed.
            if (match && store.Remove(entry.Key)) removed++;
        }
        return removed;
    }

    /// <summary>
    /// Must split the key the same way GroupKey does, or removal and grouping disagree on origin.
    /// </summary>
    private static string Origin(string key)
    {
        var at = key.IndexOf('@');
        return at >= 0 ? key[(at + 1)..] : "";
    }
}
