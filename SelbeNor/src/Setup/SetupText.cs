using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using SelbeNor.Core.Localization;

namespace SelbeNor.Setup;

internal static class SetupText
{
    /// <summary>
    /// Read once at type initialization; changing SELBENOR_LANG later in the process has no effect.
    /// </summary>
    public static bool Arabic { get; } = UiLanguage.IsArabic(
        Environment.GetEnvironmentVariable("SELBENOR_LANG"),
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    public static FlowDirection Flow => Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static string T(string en, string ar)
    {
        return Arabic ? ar : en;
    }

    public static string Ltr(string text)
    {
        // LRE and PDF marks embed the text left-to-right, so paths or versions keep their
        // character order inside Arabic sentences.
        return Arabic ? "\u202A" + text + "\u202C" : text;
    }

    public static string Number(long value)
    {
        // Invariant culture keeps Western digits in both languages: 1234567 gives "1,234,567".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    public static string Bytes(long bytes)
    {
        var c = CultureInfo.InvariantCulture;
        // Binary units: 1610612736 bytes gives "1.5 GB". Negative sizes fall through to MB.
        if (bytes >= 1099511627776L)
        {
            return (bytes / 1099511627776.0).ToString("0.0", c) + T(" TB", " تيرابايت");
        }

        if (bytes >= 1073741824L)
        {
            return (bytes / 1073741824.0).ToString("0.0", c) + T(" GB", " غيغابايت");
        }

        return (bytes / 1048576.0).ToString("0", c) + T(" MB", " ميغابايت");
    }
}

/// <summary>
/// {selbenor:Tr "English" "Arabic"} swaps the literal at runtime so each window
/// stays one readable sentence while still shipping in both languages.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string En { get; set; } = "";
    public string Ar { get; set; } = "";

    public TrExtension()
    {
    }

    public TrExtension(string en, string ar)
    {
        En = en;
        Ar = ar;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return SetupText.T(En, Ar);
    }
}
