using System.Security.Cryptography;
using System.Text;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// The activation code is <c>SELVETIA-XXXX-XXXX-XXXX-XXXX</c> over Crockford base32 — 80 bits,
/// chosen deliberately over something shorter so it cannot be guessed. Normalization folds
/// the visually confusable glyphs and removes every separator, so a code typed with
/// Arabic-Indic digits, en dashes, lowercase, or missing hyphens resolves to the canonical
/// form. Getting this wrong locks paying members out.
/// <para>
/// Worked example: input <c>selvetia-a4kz-7m2q-ef8v-hj9w</c> normalizes to <c>A4KZ7M2QEF8VHJ9W</c>
/// and displays back as <c>SELVETIA-A4KZ-7M2Q-EF8V-HJ9W</c>.
/// </para>
/// </summary>
public static class LicenseCode
{
    /// <summary>Crockford base32: digits plus letters, minus I, L, O and U.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Reduces any user input to the canonical 16-character form, or null when the input
    /// is not a code at all. Case-insensitive; accepts Arabic-Indic digits, dashes,
    /// spaces, and the SELVETIA prefix in any case; corrects the letters Crockford has
    /// abandoned (written I or L for 1, O for 0).
    /// </summary>
    public static string? Normalize(string? input)
    {
        // Overlong input is rejected before any work is done, which bounds the loop.
        if (input is null || input.Length > 64) return null;
        var builder = new StringBuilder(input.Length);
        foreach (char raw in input)
        {
            char c = raw switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (raw - '\u0660')),
                >= '۰' and <= '۹' => (char)('0' + (raw - '۰')),
                _ => char.ToUpperInvariant(raw),
            };
            // Hyphen variants U+2010–2015 and the minus sign U+2212 are dropped like ASCII
            // separators.
            if (char.IsWhiteSpace(c) || c is '-' or '.' or '_' or (>= '\u2010' and <= '\u2015' or '\u2212')) continue;
            builder.Append(c);
        }

        string text = builder.ToString();
        // Stripping the prefix cannot eat part of a bare code: L and I are not in the alphabet, so a
        // valid 16-character code never starts with "SELVETIA". For example, "SELVETIAA4KZ7M2QEF8VHJ9W" (24
        // characters) becomes 16.
        if (text.StartsWith("SELVETIA", StringComparison.Ordinal)) text = text[8..];
        // Crockford's aliasing: an entered 1 (or I, or L) is the digit 1; 0 (or O, kept
        // out of the alphabet) is zero. After this nothing else is substituted.
        text = text.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // A leftover U, or any character outside the alphabet, makes the result null.
        return text.Length == 16 && text.All(c => Alphabet.Contains(c)) ? text : null;
    }

    /// <summary>The grouped display form, SELVETIA-XXXX-XXXX-XXXX-XXXX.</summary>
    public static string Format(string normalized)
        => $"SELVETIA-{normalized[..4]}-{normalized[4..8]}-{normalized[8..12]}-{normalized[12..16]}";

    /// <summary>The masked form shown once a code has been entered and verified.</summary>
    public static string Mask(string normalized) => "SELVETIA-••••-••••-••••-" + normalized[12..16];

    /// <summary>
    /// An eight-character lowercase hex fingerprint used to scope anything stored on
    /// disk to this code, so a notice keyed to one license can never suppress another's.
    /// </summary>
    public static string Tag(string normalized)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..8].ToLowerInvariant();
}
