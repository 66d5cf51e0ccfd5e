using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace SelbeNor.Core.Browse;

/// <summary>
/// Search that behaves for Arabic.
///
/// <para>Arabic text is stored in a dozen visually different ways for the same
/// word — alef in ا أ إ آ, ta marbuta as ة or ه, alef maqsura as ى or ي, vowel
/// marks, tatweel, and Eastern digits. Both sides are folded to one canonical form
/// before comparing, so typing either form finds either store.</para>
///
/// <para>Users also type Arabic titles in Latin script (sou2al, 6awla). Those
/// are matched against a transliteration pattern.</para>
/// </summary>
public static class ArabicSearch
{
    /// <summary>Folds a string to its canonical search form. Idempotent.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // Compatibility ligatures (ﻧﻴ, ﷲ) become their letters first; otherwise a single
        // visible glyph would survive as a separate character.
        string decomposed;
        // String.Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate.
        // The raw text is then folded as it is.
        try { decomposed = value.Normalize(NormalizationForm.FormKD); }
        catch (ArgumentException) { decomposed = value; }

        var builder = new StringBuilder(decomposed.Length);
        // Starting true drops leading separators. Together with the trim below, runs of separators
        // collapse to one space and none sit at either end, which Query relies on when splitting.
        var lastWasSpace = true;
        foreach (var raw in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(raw);

            // Combining marks: accents, vowel marks.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark) continue;
            if (raw == '\u0640') continue;                            // tatweel
            if (raw is >= '\u064B' and <= '\u065F') continue;        // tanween, harakat and other marks
            if (raw is '\u0670' or '\u200C' or '\u200D' or '\u200E' or '\u200F') continue;
            // Standalone hamza is dropped, so "شيء" and "شي" fold alike.
            if (raw == '\u0621') continue;                           // standalone hamza

            var c = Fold(raw);
            // Dashes, underscores, pipes and middle dots count as spaces, so "Al-Hayba" and "al
            // hayba" both become "al hayba".
            if (char.IsWhiteSpace(c) || c is '-' or '_' or '|' or '·')
            {
                if (!lastWasSpace) builder.Append(' ');
                lastWasSpace = true;
                continue;
            }
            builder.Append(char.ToLowerInvariant(c));
            lastWasSpace = false;
        }

        var end = builder.Length;
        while (end > 0 && builder[end - 1] == ' ') end--;
        builder.Length = end;
        return builder.ToString();
    }

    private static char Fold(char c) => c switch
    {
        'أ' or 'إ' or 'آ' or 'ٲ' or 'ٱ' or 'ٳ' => 'ا',
        'ؤ' => 'و',
        'ئ' or 'ى' or '\u06CC' => 'ي',
        'ة' => 'ه',                                       // ta marbuta acts as ha in compounds
        'ک' => 'ك',                                       // persian keheh
        'ھ' or 'ہ' or 'ۀ' or 'ۃ' or 'ە' => 'ه',
        '٠' => '0',
        '١' => '1', '٢' => '2', '٣' => '3', '٤' => '4', '٥' => '5',
        '٦' => '6', '٧' => '7', '٨' => '8', '٩' => '9',
        '۰' => '0', '۱' => '1', '۲' => '2', '۳' => '3', '۴' => '4',
        '۵' => '5', '۶' => '6', '۷' => '7', '۸' => '8', '۹' => '9',
        _ => c,
    };

    /// <summary>True when the text contains Arabic script.</summary>
    public static bool ContainsArabic(string? value) => value is not null && value.Any(c => c is >= '\u0600' and <= '\u06FF');

    /// <summary>Compiled once per search, not once per candidate title.</summary>
    public static Query Prepare(string? raw) => new(raw);

    public sealed class Query
    {
        private readonly string _needle;
        private readonly string[] _tokens;
        private readonly Regex? _arabic;

        internal Query(string? raw)
        {
            Text = (raw ?? "").Trim();
            _needle = Normalize(Text);
            // Splitting on a single space yields no empty tokens, because Normalize has already
            // collapsed and trimmed spaces.
            _tokens = _needle.Length == 0 ? [] : _needle.Split(' ');
            _arabic = TransliterationPattern(_needle);
        }

        public string Text { get; }
        public bool IsEmpty => _needle.Length == 0;

        /// <summary>True when the query was typed in Latin script.</summary>
        public bool Transliterates => _arabic is not null;

        /// <summary>Scores a title 0..100. Zero means no match.</summary>
        public int Score(string title)
        {
            if (_needle.Length == 0) return 0;
            var hay = Normalize(title);
            if (hay.Length == 0) return 0;

            // Tiers, best first: 100 equal, 90 prefix, 80 at a word start, 70 anywhere, 60 every
            // word in any order, 50 transliteration.
            if (hay == _needle) return 100;
            if (hay.StartsWith(_needle, StringComparison.Ordinal)) return 90;

            var index = hay.IndexOf(_needle, StringComparison.Ordinal);
            // Index 0 was already scored as a prefix above, so at - 1 is in range here. Every
            // occurrence is checked, not only the first.
            for (var at = index; at > 0; at = hay.IndexOf(_needle, at + 1, StringComparison.Ordinal))
                if (hay[at - 1] == ' ') return 80;                        // starts a word
            if (index >= 0) return 70;                                    // contained

            // Only multi-word queries reach this tier; a single word was already tested by
            // IndexOf.
            if (_tokens.Length > 1 && _tokens.All(token => hay.Contains(token, StringComparison.Ordinal)))
                return 60;                                                // all words, any order

            // Only titles containing Arabic script run the regex. A Latin title was already
            // compared literally above.
            if (_arabic is not null && ContainsArabic(hay) && ArabicMatch(hay))
                return 50;

            return 0;
        }

        /// <summary>A backtracking pattern must never be able to hang the UI.</summary>
        private bool ArabicMatch(string hay)
        {
            // The pattern carries a 50 ms timeout, and a timeout counts as no match.
            try { return _arabic!.IsMatch(hay); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        public bool Matches(string title) => Score(title) > 0;
    }

    // --- Latin-script input -> Arabic regex ---

    /// <summary>
    /// Turns "sou2al" into a pattern for سؤال and its spelling variants.
    /// Returns null for text that is not transliteration. Every letter maps to a
    /// set, vowels are mostly optional, and words can be separated or joined — because
    /// nobody types the same spelling twice.
    /// </summary>
    internal static Regex? TransliterationPattern(string needle)
    {
        if (needle.Length < 3) return null;
        var letters = 0;
        foreach (var c in needle)
        {
            var isLatin = c is >= 'a' and <= 'z';
            var isNumber = c is >= '0' and <= '9';
            if (!isLatin && !isNumber && c != ' ' && c != '\'') return null;
            // && binds tighter than ||, so this counts Latin consonants plus the digits 3, 5, 6, 7
            // and 9. "sou2al" has two (s, l) and passes; "aaa" has none and gets no pattern.
            if (isLatin && !"aeiou".Contains(c) || "35679".Contains(c)) letters++;
        }
        if (letters < 2) return null;

        var builder = new StringBuilder();
        var lastSingle = "";
        var index = 0;
        // Worked example: "sou2al" builds "[سص][وع]?[اء]?[اعيه]?ل", which matches "سوال", the
        // folded form of سؤال. The pattern is unanchored, so it also matches inside a longer
        // title.
        while (index < needle.Length)
        {
            var c = needle[index];
            var pair = index + 1 < needle.Length ? needle.Substring(index, 2) : "";
            var consumed = 2;

            var piece = pair switch
            {
                "sh" or "ch" => "ش",
                "kh" => "خ",
                "th" => "[ثت]",
                "dh" => "[ذضظ]",
                "gh" => "غ",
                "ou" or "oo" or "uu" => "[وع]?",
                "ee" or "ei" or "ii" => "[يع]?",
                "aa" => "[اع]",
                _ => null,
            };
            // At a word start a vowel maps to a required letter; mid-word it becomes optional.
            string single = piece ?? Single(c, wordStart: index == 0 || needle[index - 1] == ' ');

            if (piece is null) consumed = 1;

            // A doubled Latin letter means one Arabic (stretchable) letter.
            if (single == lastSingle && !single.EndsWith('?') && single != "\\s*")
            {
                index += consumed;
                continue;
            }
            builder.Append(single);
            lastSingle = single;
            index += consumed;
        }

        // The needle is normalised, so only lowercase Latin, digits, spaces and apostrophes reach
        // Single. A construction failure just leaves the query without transliteration scoring.
        try { return new Regex(builder.ToString(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
        catch (ArgumentException) { return null; }
    }

    private static string Single(char c, bool wordStart) => c switch
    {
        'a' => wordStart ? "[اع]" : "[اعيه]?",
        'e' => wordStart ? "[اعي]" : "[اعيه]?",
        'i' => wordStart ? "[اعي]" : "[يع]?",
        'o' or 'u' => wordStart ? "[اعو]" : "[وع]?",
        'y' => "[يى]",
        'w' => "و",
        'b' or 'p' => "ب",
        't' => "[تط]",
        'd' => "[دض]",
        's' => "[سص]",
        'z' => "[زظذ]",
        'h' => "[هح]",
        'k' => "[كق]",
        'q' => "ق",
        'g' => "[جغق]",
        'j' => "ج",
        'f' or 'v' => "ف",
        'l' => "ل",
        'm' => "م",
        'n' => "ن",
        'r' => "ر",
        'c' => "[كس]",
        'x' => "كس",
        '2' => "[اء]?",   // glottal stop = hamza / plain alef
        '3' => "ع",
        '5' => "خ",
        '6' => "ط",
        '7' => "ح",
        '8' => "غ",
        '9' => "ق",
        '\'' => "[عء]?",
        ' ' => "\\s*",     // boundary: words may be typed separated or joined
        _ => Regex.Escape(char.ToLowerInvariant(c).ToString()),
    };
}
