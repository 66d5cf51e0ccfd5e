/*
 * Builds Xtream `player_api` request URLs and stream URLs from credentials and a host, and turns
 * the server's loosely typed JSON replies into account, category, item, movie and series records.
 * `XtreamUrls` starts every API request from `Auth()`, so the credentials are always
 * percent-escaped into the query or into path segments. A caller parses a reply, ideally with
 * `DocumentOptions`, and hands the root element to the `XtreamParser` method that matches the URL
 * it requested. The parser reads fields through `Str`, which flattens strings, numbers and
 * booleans to text, and through `Int` and `Long`, which parse that text, so a value sent as "5" or
 * as 5 reads the same. Malformed entries are skipped, while a list reply of an unexpected shape
 * throws `XtreamException`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

public sealed class XtreamHttpException : Exception
{
    /// <summary>
    /// The message is "HTTP " followed by the numeric status, so 429 gives "HTTP 429"; `RetryAfter`
    /// stays null unless a delay is passed in.
    /// </summary>
    public XtreamHttpException(System.Net.HttpStatusCode statusCode, TimeSpan? retryAfter = null)
        : base($"HTTP {(int)statusCode}")
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public System.Net.HttpStatusCode StatusCode { get; }

    public TimeSpan? RetryAfter { get; }
}

public sealed class XtreamException : Exception
{
    /// <summary>
    /// This general form leaves `Account` and `State` null, which lets a caller tell an account
    /// refusal apart from any other failure.
    /// </summary>
    public XtreamException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>
    /// An account refusal raised at the API layer - the provider answered, the login cannot
    /// work - worded from the account state and carrying the account details.
    /// </summary>
    public XtreamException(AccountInfo account, AccountState state)
        : base(AccountStatusText.Message(state, account.ExpiresAt, false)) =>
        (Account, State) = (account, state);

    /// <summary>
    /// Set only by the account constructor; null for general failures.
    /// </summary>
    public AccountInfo? Account { get; }

    public AccountState? State { get; }
}

/// <summary>
/// Every URL starts from one normalized `Host`: API calls carry the credentials as query
/// parameters, and stream URLs carry them as path segments.
/// </summary>
public sealed class XtreamUrls
{
    private readonly Credentials _credentials;

    /// <summary>
    /// Takes the base address that `AccountAddresses.Shared` picks for these credentials, then
    /// normalizes it exactly like the two-argument form.
    /// </summary>
    public XtreamUrls(Credentials credentials)
        : this(credentials, AccountAddresses.Shared.BaseFor(credentials)) { }

    /// <summary>
    /// The host a request goes to is kept separate from the credentials it carries.
    /// </summary>
    public XtreamUrls(Credentials credentials, string baseAddress)
    {
        _credentials = credentials;
        // Normalized once here, so every builder can append "/path" to a host that has a scheme
        // and no trailing slash.
        Host = NormalizeHost(baseAddress);
    }

    /// <summary>The host actually addressed.</summary>
    public string Host { get; }

    public string Auth() =>
        $"{Host}/player_api.php?username={Query(_credentials.Username)}&password={Query(_credentials.Password)}";

    /// <summary>
    /// The action follows the credentials, and `MovieInfo`/`SeriesInfo` append their id after the
    /// action.
    /// </summary>
    public string Action(string action) => Auth() + "&action=" + Query(action);

    /// <summary>
    /// Any value other than `Live` or `Movie`, including an undefined enum value, selects the
    /// series action.
    /// </summary>
    public string Categories(ContentType type) =>
        Action(type switch
        {
            ContentType.Live => "get_live_categories",
            ContentType.Movie => "get_vod_categories",
            _ => "get_series_categories",
        });

    /// <summary>
    /// Same mapping as `Categories`: anything not `Live` or `Movie` falls to "get_series".
    /// </summary>
    public string Items(ContentType type) =>
        Action(type switch
        {
            ContentType.Live => "get_live_streams",
            ContentType.Movie => "get_vod_streams",
            _ => "get_series",
        });

    public string MovieInfo(int vodId) => $"{Action("get_vod_info")}&vod_id={vodId}";

    public string SeriesInfo(int seriesId) => $"{Action("get_series_info")}&series_id={seriesId}";

    /// <summary>
    /// Live streams always end in ".ts", whatever extension an item carries.
    /// </summary>
    public string LiveStream(int streamId) =>
        $"{Host}/live/{PathPart(_credentials.Username)}/{PathPart(_credentials.Password)}/{streamId}.ts";

    /// <summary>
    /// The extension is reduced by `SafeExtension`, so stray dots, slashes or query characters
    /// cannot reach the URL path.
    /// </summary>
    public string MovieStream(int streamId, string extension) =>
        $"{Host}/movie/{PathPart(_credentials.Username)}/{PathPart(_credentials.Password)}/{streamId}.{SafeExtension(extension)}";

    public string EpisodeStream(int episodeId, string extension) =>
        $"{Host}/series/{PathPart(_credentials.Username)}/{PathPart(_credentials.Password)}/{episodeId}.{SafeExtension(extension)}";

    public static string NormalizeHost(string? rawHost)
    {
        string host = rawHost?.Trim() ?? "";
        if (host.Length > 0
            && !host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            host = "http://" + host;
        }
        return host.TrimEnd('/');
    }

    internal static string SafeExtension(string? extension)
    {
        // Keeps only ASCII letters and digits, lowercased: ".MKV" becomes "mkv" and "m p4!"
        // becomes "mp4". An empty result or one longer than five characters, such as "mpeg4xx",
        // falls back to "mp4".
        string clean = new string((extension ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        return clean is { Length: > 0 and <= 5 } ? clean : "mp4";
    }

    /// <summary>
    /// `Query` and `PathPart` escape identically; `EscapeDataString` encodes "/", "?", "&amp;" and
    /// "=", so a password containing them cannot split the path or the query.
    /// </summary>
    private static string Query(string value) => Uri.EscapeDataString(value);

    private static string PathPart(string value) => Uri.EscapeDataString(value);
}

/// <summary>API parsing, kept deliberately tolerant: Xtream servers emit numbers as strings.</summary>
public static class XtreamParser
{
    /// <summary>
    /// Lets replies with trailing commas or comments parse, but only when the caller passes these
    /// options to `JsonDocument.Parse`.
    /// </summary>
    public static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Without a `user_info` object the result is unauthenticated, with an empty status, no expiry
    /// and zero for both connection counts.
    /// </summary>
    public static AccountInfo ParseAccount(JsonElement root)
    {
        if (!TryObject(root, "user_info", out JsonElement user))
        {
            return new AccountInfo(false, "", null, 0, 0);
        }
        string status = Str(user, "status");
        // `auth` must read as 1 (either 1 or "1"), and the status must not be Disabled, Banned or
        // Expired in any letter case. So auth "1" with "Active" passes, while auth 1 with
        // "expired" fails.
        bool active = Int(user, "auth") == 1
            && !status.Equals("Disabled", StringComparison.OrdinalIgnoreCase)
            && !status.Equals("Banned", StringComparison.OrdinalIgnoreCase)
            && !status.Equals("Expired", StringComparison.OrdinalIgnoreCase);
        // `exp_date` must be whole Unix seconds; a missing value, zero, a negative value or
        // fractional text such as "1.5e9" all leave `ExpiresAt` null.
        long exp = Long(user, "exp_date");
        return new AccountInfo(
            Authenticated: active,
            Status: status,
            ExpiresAt: exp > 0 ? DateTimeOffset.FromUnixTimeSeconds(exp) : null,
            MaxConnections: ConnectionLimit(user),
            ActiveConnections: Int(user, "active_cons"));
    }

    /// <summary>
    /// The server addresses published under <c>server_info</c>, in the server's own order, or
    /// empty when the provider does not send them. Addresses are kept verbatim (blank ones
    /// included, so positions line up).
    /// </summary>
    public static IReadOnlyList<string> ParseServerAddresses(JsonElement root)
    {
        // Returns an empty list when `server_info` is not an object or the address key is absent
        // or not an array; entries that are not JSON strings are skipped.
        if (!TryObject(root, "server_info", out JsonElement info)
            || !info.TryGetProperty("selbenor_addresses", out JsonElement addrs)
            || addrs.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return addrs.EnumerateArray()
            .Where(entry => entry.ValueKind == JsonValueKind.String)
            .Select(entry => entry.GetString() ?? "")
            .ToArray();
    }

    /// <summary>
    /// Non-object entries are skipped. A missing id gives "" and a missing name gives
    /// "Uncategorized", but a name sent as "" stays "".
    /// </summary>
    public static IReadOnlyList<Category> ParseCategories(JsonElement root)
    {
        var categories = new List<Category>();
        foreach (JsonElement entry in ArrayOrThrow(root))
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            categories.Add(new Category(
                Id: Str(entry, "category_id"),
                Name: Str(entry, "category_name", "Uncategorized")));
        }
        return categories;
    }

    /// <summary>
    /// Accepts 3, "3" or "3.0", and "0" stays 0. Values such as "2.5", negatives, numbers above
    /// `int.MaxValue` and missing fields give 1.
    /// </summary>
    private static int ConnectionLimit(JsonElement user) =>
        double.TryParse(Str(user, "max_connections").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            // A missing or invalid ceiling counts as 1.
            && value >= 0 && value <= int.MaxValue && value == Math.Truncate(value)
                ? (int)value
                : 1;

    /// <summary>
    /// Series entries are read from `series_id` and `cover`, other types from `stream_id` and
    /// `stream_icon`. Entries without a positive id are dropped. The raw `container_extension` is
    /// kept as sent; the stream builders sanitize whatever extension they receive.
    /// </summary>
    public static IReadOnlyList<MediaItem> ParseItems(JsonElement root, ContentType type)
    {
        string idField = type == ContentType.Series ? "series_id" : "stream_id";
        string iconField = type == ContentType.Series ? "cover" : "stream_icon";
        string defaultExtension = type == ContentType.Live ? "ts" : "mp4";
        var items = new List<MediaItem>();
        foreach (JsonElement entry in ArrayOrThrow(root))
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            int id = Int(entry, idField);
            if (id <= 0)
            {
                continue;
            }
            // Falls back to "last_modified" when "added" is missing or zero.
            long date = Long(entry, "added");
            if (date == 0)
            {
                date = Long(entry, "last_modified");
            }
            items.Add(new MediaItem(
                Type: type,
                Id: id,
                Name: Str(entry, "name", "Untitled").Trim(),
                CategoryId: Str(entry, "category_id"),
                ImageUrl: Str(entry, iconField).Trim(),
                Extension: Str(entry, "container_extension", defaultExtension),
                Rating: NormalizeRating(Str(entry, "rating")),
                AddedAt: date)
            {
                // `Year` tries "year" first, then the first non-blank of three release-date
                // spellings; with year "" and releaseDate "2019-05-01" it becomes 2019. A negative
                // `collection_id` clamps to 0, and the collection name is read only when the id is
                // positive.
                Number = Int(entry, "num"),
                Genre = Str(entry, "genre").Trim(),
                Year = YearOf(Str(entry, "year")) is > 0 and var y ? y
                    : YearOf(FirstNonEmpty(
                        Str(entry, "releaseDate"), Str(entry, "release_date"), Str(entry, "releasedate"))),
                CollectionId = Math.Max(0, Int(entry, "collection_id")),
                CollectionName = Int(entry, "collection_id") > 0
                    ? Str(entry, "collection_name").Trim() : "",
            });
        }
        return items;
    }

    /// <summary>
    /// The year inside a name or date - the first standalone 1870-2199 run - or 0.
    /// </summary>
    public static int YearOf(string raw)
    {
        // The lookarounds stop the match from sitting inside a longer number: "Film 2012" gives
        // 2012, "12345" gives 0 and "1869" gives 0. With "Film (1999) 2020" the first match, 1999,
        // wins. Null input gives 0.
        Match match = Regex.Match(raw ?? "", @"(?<!\d)(18[7-9]\d|19\d\d|20\d\d|21\d\d)(?!\d)");
        return match.Success ? int.Parse(match.Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// Without an `info` object the result is `MediaInfo.Empty`. Paired spellings go through
    /// `FirstNonEmpty`, so the first non-blank value wins.
    /// </summary>
    public static MediaInfo ParseMovieInfo(JsonElement root)
    {
        if (!TryObject(root, "info", out JsonElement info))
        {
            return MediaInfo.Empty;
        }
        return new MediaInfo(
            Plot: FirstNonEmpty(Str(info, "plot"), Str(info, "description")),
            Poster: FirstNonEmpty(Str(info, "movie_image"), Str(info, "cover_big")),
            Genre: Str(info, "genre"),
            ReleaseDate: FirstNonEmpty(Str(info, "releasedate"), Str(info, "release_date")),
            Rating: NormalizeRating(Str(info, "rating")),
            Duration: Str(info, "duration"),
            Cast: FirstNonEmpty(Str(info, "cast"), Str(info, "actors")),
            Director: Str(info, "director"),
            Backdrop: FirstBackdrop(info))
        {
            Trailer = TrailerOf(info),
            CollectionId = Math.Max(0, Int(info, "collection_id")),
            CollectionName = Int(info, "collection_id") > 0 ? Str(info, "collection_name").Trim() : "",
            Thumbs = ThumbSheets.FromInfo(info),
            VideoHeight = VideoSize(info, "height"),
            VideoWidth = VideoSize(info, "width"),
        };
    }

    /// <summary>Pixel size the server measured from the file, or 0 when it withheld the block.</summary>
    private static int VideoSize(JsonElement info, string name) =>
        TryObject(info, "video", out JsonElement video) ? Math.Max(0, Int(video, name)) : 0;

    /// <summary>
    /// Metadata and episodes are read independently, so a missing `info` block still yields parsed
    /// episodes alongside `MediaInfo.Empty`.
    /// </summary>
    public static SeriesDetail ParseSeries(JsonElement root)
    {
        // The info block may be missing or not an object; an empty or "0" runtime shows no duration.
        MediaInfo meta = MediaInfo.Empty;
        if (TryObject(root, "info", out JsonElement info))
        {
            // A runtime of "45" becomes "45 min/ep".
            string runtime = Str(info, "episode_run_time");
            meta = new MediaInfo(
                Plot: Str(info, "plot"),
                Poster: Str(info, "cover"),
                Genre: Str(info, "genre"),
                ReleaseDate: FirstNonEmpty(Str(info, "releaseDate"), Str(info, "release_date")),
                Rating: NormalizeRating(Str(info, "rating")),
                Duration: string.IsNullOrEmpty(runtime) || runtime == "0" ? "" : runtime + " min/ep",
                Cast: Str(info, "cast"),
                Director: Str(info, "director"),
                Backdrop: FirstBackdrop(info))
            {
                Trailer = TrailerOf(info),
            };
        }

        var episodes = new List<Episode>();
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("episodes", out JsonElement episodesNode))
        {
            // Episodes come either as a map keyed by season - {"1": [...], "2": [...]} - or as
            // an array of per-season arrays. A non-negative numeric key is the season number;
            // otherwise the season comes from each episode, falling back to 1. Arrays fall back
            // to their position.
            if (episodesNode.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty group in episodesNode.EnumerateObject())
                {
                    // A key of " 2 " gives season 2 and "0" gives season 0. Keys such as "-1" or
                    // "s1" give null, so each episode's own positive season is used, or 1 when it
                    // has none.
                    int? fromKey = int.TryParse(group.Name.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int k) && k >= 0 ? k : null;
                    AddEpisodes(episodes, group.Value, fromKey, fallbackSeason: 1);
                }
            }
            else if (episodesNode.ValueKind == JsonValueKind.Array)
            {
                // Positions are 1-based, so the second inner array becomes season 2 unless its
                // episodes carry their own positive season.
                int position = 0;
                foreach (JsonElement season in episodesNode.EnumerateArray())
                {
                    position++;
                    AddEpisodes(episodes, season, null, position);
                }
            }
            // Any other shape leaves the episode list empty rather than throwing.
        }
        // Orders by season and then episode number. `List.Sort` is not stable, so episodes sharing
        // both values may come out in any order.
        episodes.Sort((a, b) => a.Season == b.Season ? a.Number.CompareTo(b.Number) : a.Season.CompareTo(b.Season));
        return new SeriesDetail(meta, episodes);
    }

    /// <summary>
    /// A non-array group adds nothing. The position counter advances for every entry, skipped ones
    /// included, so a fallback episode number reflects the entry's place in its array.
    /// </summary>
    private static void AddEpisodes(
        List<Episode> target, JsonElement season, int? seasonFromKey, int fallbackSeason)
    {
        if (season.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        int position = 0;
        foreach (JsonElement item in season.EnumerateArray())
        {
            position++;
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            int id = Int(item, "id");
            if (id <= 0)
            {
                continue;
            }
            // A season from the key overrides the episode's own field: key "2" with season 3 gives
            // 2. With no key, a missing or non-positive season uses `fallbackSeason`.
            int seasonNumber = seasonFromKey
                ?? (Int(item, "season") is var s and > 0 ? s : fallbackSeason);
            // A missing, zero or negative `episode_num` takes the entry's 1-based position in its
            // season array.
            int number = Int(item, "episode_num");
            if (number <= 0)
            {
                number = position;
            }
            string icon = "";
            string plot = "";
            int seconds = 0;
            IntroRange? intro = null, recap = null;
            double? credits = null;
            ThumbSheets? thumbs = null;
            // Without an `info` object the episode keeps an empty image and plot, zero duration,
            // and no intro, recap, credits or thumbnails.
            if (TryObject(item, "info", out JsonElement info))
            {
                icon = Str(info, "movie_image");
                plot = Str(info, "plot");
                seconds = Int(info, "duration_secs");
                intro = IntroRange.From(Seconds(info, "intro_start"), Seconds(info, "intro_end"));
                recap = IntroRange.From(Seconds(info, "recap_start"), Seconds(info, "recap_end"));
                // Only a finite, positive credits offset is kept.
                credits = Seconds(info, "credits_start") is { } cs && double.IsFinite(cs) && cs > 0 ? cs : null;
                thumbs = ThumbSheets.FromInfo(info);
            }
            target.Add(new Episode(
                Id: id,
                Season: seasonNumber,
                Number: number,
                Title: Str(item, "title", $"Episode {number}").Trim(),
                Extension: Str(item, "container_extension", "mp4"),
                ImageUrl: icon,
                Plot: plot,
                DurationSeconds: seconds)
            {
                Intro = intro,
                Recap = recap,
                CreditsStartSeconds = credits,
                Thumbs = thumbs,
            });
        }
    }

    /// <summary>
    /// An offset in SECONDS, whether the provider sent a number or a numeric string.
    /// Null when absent or unusable.
    /// </summary>
    private static double? Seconds(JsonElement obj, string name)
    {
        // Accepts a JSON number or numeric text such as " 12.5 ", both giving 12.5; booleans,
        // objects and unparsable text give null. Text like "NaN" or "Infinity" does parse, which
        // is why the credits offset is also checked for being finite.
        if (!obj.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetDouble(out double number) ? number : null;
        }
        return value.ValueKind == JsonValueKind.String
               && double.TryParse(value.GetString()?.Trim(),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out double fromText)
            ? fromText : null;
    }

    /// <summary>
    /// The server writes ratings in mixed forms - "1.000000", " 5.8 ", "7", "n/a", empty.
    /// Parsed as a number (invariant), one decimal, and "" whenever the value is not
    /// a positive number.
    /// </summary>
    public static string NormalizeRating(string raw) =>
        double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
        && value > 0 && !double.IsNaN(value)
            ? value.ToString("0.0", CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// An object like {"0":{…},"1":{…}} yields its values in the object's property order, not
    /// sorted by number. An empty object, a string, a number, or an object with any non-digit key
    /// or non-object value throws.
    /// </summary>
    private static IEnumerable<JsonElement> ArrayOrThrow(JsonElement root)
    {
        // An array is the normal shape; a null or missing body means an empty list.
        return root.ValueKind switch
        {
            JsonValueKind.Array => root.EnumerateArray(),
            JsonValueKind.Undefined or JsonValueKind.Null => Array.Empty<JsonElement>(),
            // A list may also arrive as a numbered-key object - {"0": {...}, "1": {...}} -
            // which is read as the list it stands for.
            JsonValueKind.Object when root.EnumerateObject().Any()
                && root.EnumerateObject().All(p => p.Name.All(char.IsAsciiDigit)
                    && p.Value.ValueKind == JsonValueKind.Object)
                => root.EnumerateObject().Select(p => p.Value),
            _ => throw new XtreamException($"The server sent an unexpected response ({root.ValueKind}) instead of a list."),
        };
    }

    /// <summary>
    /// Succeeds only when the parent is an object and the named property is itself an object; on
    /// failure the out value is the default, `Undefined` element.
    /// </summary>
    private static bool TryObject(JsonElement parent, string name, out JsonElement value)
    {
        if (parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(name, out value)
            && value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 5.0 stays "5.0". Null, arrays, objects and a
    /// non-object parent give the fallback, but an empty string is returned as "", not the
    /// fallback.
    /// </summary>
    internal static string Str(JsonElement obj, string name, string fallback = "")
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement value))
        {
            return fallback;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => fallback,
        };
    }

    /// <summary>
    /// 42 and "42" both give 42; "1080.000000" gives 1080; "2.9" gives 2 because the cast truncates
    /// toward zero; "1e3" gives 1000. "abc", "NaN" and out-of-range values give 0.
    /// </summary>
    internal static int Int(JsonElement obj, string name)
    {
        string text = Str(obj, name).Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return value;
        }
        // "1080.000000"-style values turn up in the wild; the fraction is dropped.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
               && number is >= int.MinValue and <= int.MaxValue
            ? (int)number
            : 0;      // ids: 0 is safe (the common callers skip anything not > 0)
    }

    /// <summary>
    /// Only plain integer text parses, so "1.0" or a JSON number written as 1.5e9 gives 0.
    /// </summary>
    private static long Long(JsonElement obj, string name) =>
        long.TryParse(Str(obj, name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : 0;

    /// <summary>
    /// `info` must be an object, since `TryGetProperty` throws on other kinds; callers pass blocks
    /// already checked by `TryObject`. For an array, the first non-blank string entry is returned
    /// trimmed. A plain string is returned trimmed, possibly as "", and any other kind gives "".
    /// </summary>
    private static string FirstBackdrop(JsonElement info)
    {
        if (info.TryGetProperty("backdrop_path", out JsonElement array))
        {
            if (array.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement entry in array.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(entry.GetString()))
                    {
                        return entry.GetString()!.Trim();
                    }
                }
            }
            else if (array.ValueKind == JsonValueKind.String)
            {
                return array.GetString()?.Trim() ?? "";
            }
        }
        return "";
    }

    /// <summary>
    /// Providers spell the field either `youtube_trailer` or `trailer`.
    /// </summary>
    private static string TrailerOf(JsonElement info) =>
        FirstNonEmpty(Str(info, "youtube_trailer"), Str(info, "trailer")).Trim();

    /// <summary>
    /// Whitespace-only values count as empty, and the chosen value is not trimmed: (" ", " a ")
    /// gives " a ".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
