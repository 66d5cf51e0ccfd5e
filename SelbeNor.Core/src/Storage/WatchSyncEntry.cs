using System.Globalization;
using System.Text.Json.Serialization;

namespace SelbeNor.Core.Storage;

/// <summary>One viewing fact as it travels to and from the account: what was watched, how far,
/// and when that was last changed.</summary>
public sealed class WatchSyncEntry
{
    /// <summary>"movie", "episode" or "live".</summary>
    public string Kind { get; set; } = "movie";
    public int Id { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public bool Completed { get; set; }
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string Extension { get; set; } = "";
    public int SeriesId { get; set; }
    public bool Hidden { get; set; }
    /// <summary>Episodes only: the series name and the season and episode numbers.</summary>
    public string SeriesName { get; set; } = "";
    public int Season { get; set; }
    public int Episode { get; set; }

    /// <summary>The progress key this fact is about, e.g. "episode:42".</summary>
    [JsonIgnore]
    public string Key => Kind + ":" + Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A shallow copy. Every member is a value type or a string, so the copy changes independently.
    /// </summary>
    internal WatchSyncEntry Clone() => (WatchSyncEntry)MemberwiseClone();
}
