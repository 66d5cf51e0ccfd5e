using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

// A movie's `youtube_trailer` is usually a bare 11-character id (`JzMp1ZJmBdY`),
// sometimes a URL (`https://youtu.be/...`, `youtube.com/embed/...`), so both
// shapes resolve.
public static partial class TrailerLink
{
    // Query string appended to every embed URL. enablejsapi=1 asks YouTube to send
    // iframe API events; it is inert for anything that does not listen for them.
    public const string EmbedQuery = "autoplay=1&mute=1&controls=0&playsinline=1&rel=0&modestbranding=1&enablejsapi=1";

    /// <summary>
    /// The pattern uses \z, not $, so a value with a trailing newline does not pass.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{11}\\z")]
    private static partial Regex BareId();

    // A leading language tag (`FR | Warfare`, `EN - Primitive War`): two or three letters
    // followed by a separator and whitespace.
    [GeneratedRegex(@"^\s*[A-Za-z]{2,3}\s*[-|:]\s+")]
    private static partial Regex LanguageTag();

    // The trailer itself when the field names one, otherwise a search for the title.
    public static Uri? For(string? raw, string? title) =>
        Parse(raw) ?? Search(title);

    // A YouTube search for the title's trailer, with a leading language tag removed first.
    public static Uri Search(string? title)
    {
        // Only one leading tag is removed. Example: `EN - FR | X` keeps `FR | X`.
        string query = LanguageTag().Replace(title ?? "", "").Trim();
        string terms = query.Length > 0 ? $"{query} trailer" : "trailer";
        return new Uri("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(terms));
    }

    public static Uri? Parse(string? raw)
    {
        string text = (raw ?? "").Trim();
        if (text.Length == 0)
        {
            return null;
        }
        // This check runs before the URL shapes, so a bare id is never taken for a host name.
        if (BareId().IsMatch(text))
        {
            return new Uri("https://www.youtube.com/watch?v=" + text);
        }
        // Protocol-relative and scheme-less text both become https.
        string candidate = text.StartsWith("//", StringComparison.Ordinal)
            ? "https:" + text
            : text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not "http" and not "https"
            || uri.UserInfo.Length > 0 || !uri.IsDefaultPort)
        {
            return null;
        }
        // The host is compared in its ASCII (IdnHost) form. The leading dot in the suffix keeps
        // `notyoutube.com` out.
        string host = uri.IdnHost.ToLowerInvariant();
        if (host is not ("youtu.be" or "youtube.com") && !host.EndsWith(".youtube.com", StringComparison.Ordinal))
        {
            return null;                        // only YouTube hosts are accepted
        }
        // Port -1 drops the port, so an http link moved to https does not keep port 80.
        return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1, Host = host }.Uri;
    }

    // The bare id behind any accepted shape (`JzMp1ZJmBdY`), or null - guarded by
    // the same rules Parse enforces, for building the in-app preview's embed URL.
    public static string? VideoIdOf(string? raw)
    {
        Uri? uri = Parse(raw);
        if (uri is null)
        {
            return null;
        }
        string? id = null;
        string[] segments = uri.AbsolutePath.Split('/',
            StringSplitOptions.RemoveEmptyEntries);
        if (uri.Host == "youtu.be")
        {
            id = segments.FirstOrDefault();
        }
        else if (segments.Length >= 1 && segments[0] == "watch" || segments.Length == 0)
        {
            id = QueryValue(uri.Query, "v");
        }
        else if (segments.Length >= 2
               && segments[0] is "embed" or "shorts" or "live" or "v" or "e")
        {
            id = segments[1];
        }
        // The id is checked again so a stray path segment or query value never reaches Embed.
        return id is not null && BareId().IsMatch(id) ? id : null;
    }

    // Privacy-enhanced embed host with the preview's toggles; autoplay relies on
    // the player starting muted.
    public static Uri Embed(string videoId) =>
        new("https://www.youtube-nocookie.com/embed/" + Uri.EscapeDataString(videoId) + "?" + EmbedQuery);

    private static string? QueryValue(string query, string key)
    {
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            // The first matching key wins. Keys are compared as sent, without unescaping.
            if (separator > 0 && pair[..separator] == key)
            {
                return Uri.UnescapeDataString(pair[(separator + 1)..]);
            }
        }
        return null;
    }
}
