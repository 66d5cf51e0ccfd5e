using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

/// <summary>Turns what someone types into the one string IPTV providers hand out: `http://host:port`.</summary>
public static class ServerAddress
{
    private static readonly Regex AnyScheme = new("^[A-Za-z][A-Za-z0-9+.-]*://", RegexOptions.Compiled);
    private static readonly Regex HttpScheme = new("^https?://", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Normalized `scheme://host[:port]`, or empty when it can't be one.
    /// Lower-cased, defaults to http (almost every IPTV provider is plain HTTP),
    /// rejects schemes other than http and https, and drops any path or query.</summary>
    public static string Normalize(string? input)
    {
        var raw = input?.Trim() ?? "";
        // A space inside the address can't be part of a host, so it fails early.
        if (raw.Length == 0 || raw.Contains(' ')) return "";

        if (AnyScheme.IsMatch(raw) && !HttpScheme.IsMatch(raw))
            return "";
        if (!HttpScheme.IsMatch(raw))
            raw = "http://" + raw;

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u)) return "";
        var scheme = u.Scheme.ToLowerInvariant();
        // An empty host means nothing usable was typed.
        if (u.Host.Length == 0 || (scheme != "http" && scheme != "https")) return "";

        var port = u.IsDefaultPort ? "" : ":" + u.Port;
        return scheme + "://" + u.Host.ToLowerInvariant() + port;
    }

    /// <summary>What to show as an already-entered source's address. Most providers only
    /// serve plain HTTP, so the `http://` scheme goes, and the rest is as the provider
    /// gave it: case and path are theirs to decide, not ours to normalize.</summary>
    public static string Display(string? host) =>
        Regex.Replace(host?.Trim() ?? "", "^http://", "", RegexOptions.IgnoreCase);
}
