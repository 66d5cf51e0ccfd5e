using System.Globalization;

namespace SelbeNor.Core.Playback;

/// <summary>One libVLC aspect arrangement. Nulls leave the video untouched.</summary>
public readonly record struct AspectSettings(string? AspectRatio, string? Crop)
{
    public static readonly AspectSettings Fit = new(null, null);
}

public static class AspectModes
{
    /// <summary>
    /// This order sets the cycle for Next and Previous. Parse accepts only modes listed here.
    /// </summary>
    public static readonly IReadOnlyList<AspectMode> All =
    [
        AspectMode.Normal, AspectMode.Stretch, AspectMode.Zoom,
        AspectMode.FitWidth, AspectMode.FitHeight,
    ];

    public static AspectMode Next(AspectMode mode)
    {
        // A mode not in All counts as Normal, so Next gives Stretch.
        var i = IndexOf(mode);
        return All[(i + 1) % All.Count];
    }

    public static AspectMode Previous(AspectMode mode)
    {
        var i = IndexOf(mode);
        // Adding Count keeps the index non-negative, so Previous(Normal) gives FitHeight.
        return All[(i - 1 + All.Count) % All.Count];
    }

    /// <summary>
    /// Null, unknown names, and numeric text outside All all fall back to Normal.
    /// </summary>
    public static AspectMode Parse(string? stored)
        => Enum.TryParse<AspectMode>(stored, ignoreCase: true, out var mode)
            && All.Contains(mode)
                ? mode
                : AspectMode.Normal;

    public static string Name(AspectMode mode, bool arabic) => mode switch
    {
        AspectMode.Stretch => arabic ? "تمديد" : "Stretch",
        AspectMode.Zoom => arabic ? "تكبير" : "Zoom",
        AspectMode.FitWidth => arabic ? "ملاءمة العرض" : "Fit width",
        AspectMode.FitHeight => arabic ? "ملاءمة الارتفاع" : "Fit height",
        _ => arabic ? "عادي" : "Normal",
    };

    /// <summary>The complete arrangement for a mode at the current view size.
    /// VLC's Crop keeps the video aspect by filling a requested ratio; the
    /// AspectRatio stretches the video to that ratio. Normal explicitly clears
    /// both, so returning to it never inherits a previous mode.</summary>
    public static AspectSettings Settings(
        AspectMode mode, double videoAspect, double viewWidth, double viewHeight)
    {
        // A missing, sub-pixel, NaN or infinite view size leaves the video as it is.
        if (mode == AspectMode.Normal || viewWidth < 1 || viewHeight < 1
            || !double.IsFinite(viewWidth) || !double.IsFinite(viewHeight))
            return AspectSettings.Fit;
        var view = Ratio(viewWidth, viewHeight);
        var viewAspect = viewWidth / viewHeight;
        bool knownVideo = videoAspect > 0 && double.IsFinite(videoAspect);
        return mode switch
        {
            AspectMode.Stretch => new AspectSettings(view, null),
            AspectMode.Zoom => new AspectSettings(null, view),
            AspectMode.FitWidth when knownVideo && videoAspect < viewAspect * .99
                => new AspectSettings(null, view),
            AspectMode.FitHeight when knownVideo && videoAspect > viewAspect * 1.01
                => new AspectSettings(null, view),
            _ => AspectSettings.Fit,
        };
    }

    /// <summary>Display aspect (width ÷ height × SAR). Zero means unknown and
    /// must leave the player's normal behavior untouched.</summary>
    public static double VideoAspect(uint width, uint height, uint sarNum = 1, uint sarDen = 1)
    {
        if (width == 0 || height == 0) return 0;
        // A zero SAR part is read as 1, so an unset SAR means square pixels.
        double sn = sarNum == 0 ? 1 : sarNum;
        double sd = sarDen == 0 ? 1 : sarDen;
        return width * sn / (height * sd);
    }

    /// <summary>The view size as a reduced integer colon ratio, e.g. 16:9 for
    /// 1920×1080.</summary>
    public static string Ratio(double width, double height)
    {
        // Each side is rounded and kept at least 1, so the gcd is never zero. For example,
        // 1366×768 gives 683:384.
        long w = (long)Math.Max(1d, Math.Round(width));
        long h = (long)Math.Max(1d, Math.Round(height));
        long gcd = Gcd(w, h);
        var invariant = CultureInfo.InvariantCulture;
        return (w / gcd).ToString(invariant) + ":" + (h / gcd).ToString(invariant);
    }

    private static int IndexOf(AspectMode mode)
    {
        for (int i = 0; i < All.Count; i++) if (All[i] == mode) return i;
        return 0;
    }

    private static long Gcd(long a, long b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return Math.Max(1, a);
    }
}
