using System.Text.Json;
using System.Text.Json.Serialization;
using SelbeNor.Core.Playback;

namespace SelbeNor.Core.Xtream;

/// <summary>Metadata shown on a movie's detail sheet — plot, artwork, director, release date, rating.</summary>
public sealed record MediaInfo(
    string Plot, string Poster, string Genre, string ReleaseDate, string Rating,
    string Duration, string Cast, string Director, string Backdrop)
{
    /// <summary>
    /// Every positional string is empty, and the init-only members keep their defaults too: Trailer
    /// is empty, CollectionId is 0 and Thumbs holds its default value.
    /// </summary>
    public static readonly MediaInfo Empty = new("", "", "", "", "", "", "", "", "");

    /// <summary>The provider's credited trailer, as delivered — bare id, watch URL or embed
    /// URL, depending on which backend produced it.</summary>
    public string Trailer { get; init; } = "";

    /// <summary>The trailer as something playable.</summary>
    public Uri? TrailerUrl => TrailerLink.Parse(Trailer);

    /// <summary>Seek-scrub thumbnail sheets, when the server generates them.</summary>
    public ThumbSheets? Thumbs { get; init; }

    /// <summary>The saga or collection this title belongs to — 0 and empty when it
    /// belongs to none.</summary>
    public int CollectionId { get; init; }
    /// <summary>
    /// Initialized to empty rather than null, so a title outside any collection needs no null
    /// check.
    /// </summary>
    public string CollectionName { get; init; } = "";

    /// <summary>Decoded frame height — drives the detail sheet's quality chip.</summary>
    public int VideoHeight { get; init; }

    /// <summary>Decoded frame width — the other half of the resolution.</summary>
    public int VideoWidth { get; init; }

    /// <summary>The quality badge for the decoded resolution.</summary>
    public string Quality => VideoQuality.Badge(VideoHeight, VideoWidth);
}

/// <summary>A series' detail sheet: its artwork and metadata plus every episode.
/// Episodes stay flat here — the grouping belongs to the UI.</summary>
public sealed record SeriesDetail(MediaInfo Info, IReadOnlyList<Episode> Episodes);

/// <summary>What the provider says about the authenticated account: its status, when it
/// expires, and how many connections it allows and has open.</summary>
public sealed record AccountInfo(
    bool Authenticated, string Status, DateTimeOffset? ExpiresAt,
    int MaxConnections, int ActiveConnections);
