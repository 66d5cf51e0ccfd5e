using System;

namespace SelbeNor.Core.Localization;

/// <summary>
/// The app's reading direction (RTL-PORT-SPEC §1, MOTION.md §6.1, §6.4).
/// </summary>
/// <remarks>
/// The setting may be one of the two languages the port localizes; anything else
/// is not a choice. The environment is an override: at least one native
/// supervisor exports a capitalized <c>Ar</c> (LOCALIZATION-EVIDENCE.md), so the
/// decision never depends on its spelling.
/// </remarks>
public static class UiLanguage
{
    /// <summary>True when the interface reads right to left (Arabic).</summary>
    public static bool IsArabic(string? setting, string? overrideValue, string? systemLanguage)
    {
        // A stored "ar" or "en" decides alone, so "en" stays left to right even with an Arabic
        // override. Only an unknown or empty setting falls through.
        var normalized = Normalize(setting);
        if (normalized is not null) return normalized == "ar";
        return IsArabic(overrideValue, systemLanguage);
    }

    /// <summary>The stored value, or null when it is not one of the app's languages.</summary>
    public static string? Normalize(string? setting)
        => setting?.Trim().ToLowerInvariant() switch
        {
            "ar" => "ar",
            "en" => "en",
            _ => null,
        };

    /// <summary>
    /// True for an override beginning with "ar"; without a usable override, the
    /// system language must be "ar" itself.
    /// </summary>
    public static bool IsArabic(string? overrideValue, string? systemLanguage)
    {
        // A blank or whitespace override counts as absent. Otherwise an "ar" prefix in any case,
        // such as "Ar" or "ar-SA", reads as Arabic.
        if (overrideValue is { Length: > 0 } o && o.Trim().Length > 0)
            return o.Trim().StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        // The system value must be exactly "ar" after trimming, so "ar-SA" from the system alone
        // is not Arabic.
        return string.Equals(systemLanguage?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The caller's physical movement, or its mirror under RTL: a right-side
    /// selection travels onto the control visually on the left (MOTION.md §11.10).
    /// </summary>
    public static int ReadingStep(int physical, bool rightToLeft)
        => rightToLeft ? -Math.Sign(physical) : Math.Sign(physical);

    /// <summary>The Arabic plural category of a count.</summary>
    public static ArabicPlural PluralOf(long count)
    {
        // Math.Abs throws OverflowException for long.MinValue.
        var value = Math.Abs(count);
        if (value == 1) return ArabicPlural.One;
        if (value == 2) return ArabicPlural.Two;
        // Past 2, only the last two digits decide: 103 is Few, 111 is Many, and 0 and 100 are
        // Other. 101 and 102 also fall to Other, because One and Two test the whole value.
        var rest = value % 100;
        if (rest >= 3 && rest <= 10) return ArabicPlural.Few;
        if (rest >= 11 && rest <= 99) return ArabicPlural.Many;
        return ArabicPlural.Other;
    }

    /// <summary>Count copy in the form its plural category needs.</summary>
    public static string ArabicCount(long count, string number, string one, string two, string few, string singular)
        => PluralOf(count) switch
        {
            ArabicPlural.One => one,
            ArabicPlural.Two => two,
            ArabicPlural.Few => number + " " + few,
            _ => number + " " + singular,
        };

    /// <summary>A runtime in hours and minutes, abbreviated; empty for none.</summary>
    public static string ArabicMinutes(int minutes)
    {
        // Zero or negative runtimes give an empty string.
        if (minutes <= 0) return "";
        var hours = minutes / 60;
        var rest = minutes % 60;
        // Under an hour only minutes show, and whole hours drop the minutes. 135 gives 2 and 15,
        // while 120 gives 2 alone.
        if (hours == 0) return $"{rest} د";
        return rest == 0 ? $"{hours} س" : $"{hours} س {rest} د";
    }
}
