namespace SelbeNor.Core.Playback;

/// <summary>The quality chip for a decoded resolution, in the tags titles already carry.</summary>
public static class VideoQuality
{
    /// <summary>
    /// "4K", "FHD", "HD" or "SD"; empty when the size is unknown (0). The height is read at 16:9,
    /// so a cropped 1920×800 film is still FHD and a 1440×1080 anamorphic one too.
    /// </summary>
    public static string Badge(int height, int width)
    {
        if (height <= 0 || width <= 0) return "";
        var span = Math.Max(width, height * 16L / 9);
        return span >= 3800 ? "4K" : span >= 1900 ? "FHD" : span >= 1260 ? "HD" : "SD";
    }
}
