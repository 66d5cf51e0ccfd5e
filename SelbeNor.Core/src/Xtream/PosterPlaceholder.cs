using SelbeNor.Core.Playback;

namespace SelbeNor.Core.Xtream;

/// <summary>When a title has no artwork, the poster still says what it is: a glyph for
/// its kind and a caption from its title, shared by every platform's view.</summary>
public static class PosterPlaceholder
{
    /// <summary>Two lines at the card's width; beyond this hyphens arrive mid-word.</summary>
    public const int MaxCaptionLength = 42;

    /// <summary>The glyph for a kind of content.</summary>
    public static string Glyph(ContentType type) => type switch
    {
        ContentType.Live => "\uE7F4",
        ContentType.Series => "\uE8F1",
        _ => "\uE8B2",
    };

    /// <summary>The cleaned title, cut to fit the card.</summary>
    public static string Caption(string title)
    {
        var clean = TitleInfo.Clean(title);
        if (clean.Length > MaxCaptionLength)
        {
            // A word boundary, so the caption doesn't end in a fragment — but not one far
            // enough in to throw away more than it keeps.
            var head = clean[..MaxCaptionLength];
            var cut = head.LastIndexOf(' ');
            // Cuts at a space only when it lies past half the limit. If the last space is at 15,
            // the hard 42-character cut stands. Trailing separators go before the ellipsis, so the
            // caption is at most 43 characters.
            clean = (cut > MaxCaptionLength / 2 ? head[..cut] : head)
                .TrimEnd(' ', '-', ',', '·') + "…";
        }
        return clean;
    }
}
