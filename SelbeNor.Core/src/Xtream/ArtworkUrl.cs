namespace SelbeNor.Core.Xtream;

/// <summary>
/// Decides whether a reported artwork address is a real image to show
/// rather than one to ignore.
/// </summary>
public static class ArtworkUrl
{
    /// <summary>
    /// Whether there is no usable address here and the card's own fallback
    /// should stand in — empty, a known missing-artwork marker, or anything
    /// that is not a web address.
    /// </summary>
    public static bool IsMissing(string? url)
    {
        var candidate = (url ?? "").Trim();

        // The markers are compared after trimming and case-insensitively. "0" must match exactly.
        if (candidate.Length == 0 ||
            candidate.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals("n/a", StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals("null", StringComparison.OrdinalIgnoreCase) ||
            candidate == "0")
        {
            return true;
        }

        // Relative addresses and any scheme other than http or https count as missing.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return true;
        }

        return false;
    }

    /// <summary>The address when usable, null when the card stands in for it.</summary>
    public static string? Usable(string? url) => IsMissing(url) ? null : url!.Trim();

    /// <summary>The first usable address among candidates, null when none is.</summary>
    public static string? First(params string?[] candidates)
    {
        // Order decides: the earliest usable candidate wins. No candidates gives null.
        foreach (var candidate in candidates)
        {
            if (Usable(candidate) is { } usable)
            {
                return usable;
            }
        }

        return null;
    }
}
