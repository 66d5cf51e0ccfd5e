using System.Text.RegularExpressions;

namespace SelbeNor.Core.Xtream;

// Provider listings often prefix every title with country/language/resolution
// tags (`EN - DRIVE (2023)`, `ARB-SHI (2025)`), which buries the actual
// title when listings sort alphabetically. Two layers:
//
//  1. Leading tags, up to MaxLeadingTags passes: bracketed tags, pipe pairs,
//     dash-joined resolution tags, short codes before a pipe, known language,
//     country and resolution codes before a separator, and resolution words.
//  2. Trailing tags, repeated until nothing changes: a bracketed tag, a known
//     code after a pipe or dash, and a resolution word.
//
// A strip that would leave nothing keeps the original name.
public static partial class TitleCleaner
{
    public const int MaxLeadingTags = 4;

    private const string KnownTags = "4K|UHD|FHD|HD|SD|HEVC|H265|VIP|NF|AMZ|MULTI|NEW";
    private const string KnownCodes = "ARB|AR|ENG|EN|FRE|FR|DE|GER|ESP|ES|ITA|IT|TUR|TR|PT|RU|NL|HI|IN|UR|FA|KU|PK|UK|USA|US|CA|AU|KSA|SA|UAE|AE|EG|KW|QA|BH|OM|JO|LB|SY|IQ|MA|DZ|TN|LY|SD|YE|PS|GCC|MENA|عربي|ع";
    /// <summary>
    /// These lowercase copies exist because LeadingCode matches case-sensitively, and they must be
    /// kept in step with the upper-case lists. Mixed case such as `Eng:` matches neither.
    /// </summary>
    private const string KnownTagsLower = "4k|uhd|fhd|hd|sd|hevc|h265|vip|nf|amz|multi|new";
    private const string KnownCodesLower = "arb|ar|eng|en|fre|fr|de|ger|esp|es|ita|it|tur|tr|pt|ru|nl|hi|in|ur|fa|ku|pk|uk|usa|us|ca|au|ksa|sa|uae|ae|eg|kw|qa|bh|om|jo|lb|sy|iq|ma|dz|tn|ly|sd|ye|ps|gcc|mena|عربي|ع";

    /// <summary>
    /// Order matters because each pass strips only the first rule that matches, one tag at a time.
    /// Example: `[4K] EN - Title` takes two passes.
    /// </summary>
    private static readonly Regex[] LeadingRules =
    {
        // `[XX]` / `(XX V2)` / `{CC}` - any bracketed tag, up to 12 chars inside.
        // Digit-only brackets are episode numbers, never tags.
        LeadingBracket(),
        // `| UK| X`, `| CC | X`, `| AR| X`
        LeadingPipe(),
        // `HEVC-X`, `4K-X`
        LeadingDashTag(),
        // `NL|Golden Connection` - a short code before a pipe
        LeadingPipeCode(),
        // `ARB:`, `4K:`, `EN · X` / `EN – X` / `AR - X`
        LeadingCode(),
        // `UHD SOLO LEVELING`, `VIP Movies` - resolution words as a leading run
        LeadingWordTag(),
    };

    private static readonly Regex[] TrailingRules =
    {
        // `Title (2025) (XX V2)`
        TrailingBracket(),
        // `Title - CA`, `Title | EN`
        TrailingCode(),
        // `Title VIP`
        TrailingWordTag(),
    };

    private static readonly char[] Separators = { ' ', '|', '-', '–', ':', '·', '•' };

    [GeneratedRegex(@"^[\[\(\{](?!\d+[\]\)\}])[^\[\]\(\)\{\}]{1,12}[\]\)\}]\s*")]
    private static partial Regex LeadingBracket();

    [GeneratedRegex(@"^\|[^|]{1,12}\|\s*")]
    private static partial Regex LeadingPipe();

    [GeneratedRegex(@"^[\p{L}\p{N}]{1,4}\s*\|\s*")]
    private static partial Regex LeadingPipeCode();

    /// <summary>
    /// A plain hyphen needs whitespace before it, so this rule leaves `EN-Title` alone. The
    /// lookahead requires text after the separator.
    /// </summary>
    [GeneratedRegex("^(?:" + KnownTags + "|" + KnownCodes + "|" + KnownTagsLower + "|" + KnownCodesLower + @")(?:\s*[:·–]|\s+-)\s*(?=\S)")]
    private static partial Regex LeadingCode();

    [GeneratedRegex("^(?:" + KnownTags + @")-(?=\S)")]
    private static partial Regex LeadingDashTag();

    [GeneratedRegex(@"^(?:VIP|4K|UHD|FHD|HD|SD|MULTI|NEW)\s+(?=\S)")]
    private static partial Regex LeadingWordTag();

    [GeneratedRegex(@"\s*[\[\(\{](?!\d+[\]\)\}])[^\[\]\(\)\{\}]{1,12}[\]\)\}]$")]
    private static partial Regex TrailingBracket();

    /// <summary>
    /// Unlike the leading code rule, this one ignores case. Whitespace is required before the
    /// separator, so `Title-US` is kept.
    /// </summary>
    [GeneratedRegex(@"\s+[|\-]\s*(?:" + KnownTags + "|" + KnownCodes + ")$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingCode();

    [GeneratedRegex(@"\s+(?:4K|UHD|FHD|HD|SD|HEVC|H265|VIP|MULTI)$")]
    private static partial Regex TrailingWordTag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    // A value that is nothing but a known tag.
    [GeneratedRegex("^(?:" + KnownTags + ")$", RegexOptions.IgnoreCase)]
    private static partial Regex OnlyTag();

    public static string Clean(string name)
    {
        // The fallback name gets the same whitespace normalisation, and null is treated as empty.
        string original = Whitespace().Replace(name ?? "", " ").Trim();
        if (original.Length == 0)
        {
            return "";
        }

        string value = original;
        // Each pass removes one tag, so a fifth leading tag stays.
        for (int pass = 0; pass < MaxLeadingTags; pass++)
        {
            string stripped = StripLeading(value);
            if (stripped == value)
            {
                break;
            }
            value = stripped;
        }
        // The loop ends because each trailing strip returns a strictly shorter string.
        while (true)
        {
            string stripped = StripTrailing(value);
            if (stripped == value)
            {
                break;
            }
            value = stripped;
        }

        // This removes separators left dangling by a strip. Example: `[HD] - Drive` becomes `-
        // Drive` and then `Drive`.
        value = Whitespace().Replace(value, " ").Trim(Separators);

        // Nothing real left: keep the name as it was rather than show a blank row.
        return value.Length > 0 ? value : original;
    }

    private static string StripLeading(string value)
    {
        foreach (Regex rule in LeadingRules)
        {
            Match match = rule.Match(value);
            if (!match.Success || match.Length == 0)
            {
                continue;
            }
            string rest = value[match.Length..].TrimStart();
            // A short code before a pipe that would leave only a bare tag behind is not stripped.
            if (rule == LeadingPipeCode() && OnlyTag().IsMatch(rest.Trim(Separators)))
            {
                continue;
            }
            return rest;
        }
        return value;
    }

    private static string StripTrailing(string value)
    {
        foreach (Regex rule in TrailingRules)
        {
            Match match = rule.Match(value);
            // Never strip the whole value.
            if (match.Success && match.Index > 0)
            {
                return value[..match.Index].TrimEnd();
            }
        }
        return value;
    }
}
