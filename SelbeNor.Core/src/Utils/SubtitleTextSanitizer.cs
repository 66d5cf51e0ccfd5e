/*
 * Supplies a source-generated, case-insensitive pattern that matches one release tag, such as " -
 * HD" or " | ENG", at the very end of a string.
 */
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Utils;

public static partial class SubtitleTextSanitizer
{
    /// <summary>
    /// The bar or hyphen needs whitespace before it and the tag must end the string, so "Show - HD"
    /// matches " - HD" but "Show-HD" and "HD Show" do not.
    /// </summary>
    [GeneratedRegex(
        @"\s+[|\-]\s*(?:4K|UHD|FHD|HD|SD|HEVC|H265|VIP|NF|AMZ|MULTI|NEW|ARB|AR|ENG|EN|FRE|FR|DE|GER|ESP|ES|ITA|IT|TUR|TR|PT|RU|NL|HI|IN|UR|FA|KU|PK|UK|USA|US|CA|AU|KSA|SA|UAE|AE|EG|KW|QA|BH|OM|JO|LB|SY|IQ|MA|DZ|TN|LY|SD|YE|PS|GCC|MENA|عربي|ع)$",
        RegexOptions.IgnoreCase)]
    internal static partial Regex ReleaseSuffixRegex();
}
