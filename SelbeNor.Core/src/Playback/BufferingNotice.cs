namespace SelbeNor.Core.Playback;

/// <summary>Whether the stream-waiting banner may show. It stays false while the
/// viewer paused by choice and the seek has settled — otherwise a forward seek
/// past what was buffered greets the next Space with it. A real stall still
/// raises it.</summary>
public static class BufferingNotice
{
    /// <summary>
    /// For example, buffering while paused by the viewer with the seek still unsettled still shows
    /// the banner.
    /// </summary>
    public static bool Shows(bool buffering, bool pausedByViewer, bool seekSettled)
        => buffering && !(pausedByViewer && seekSettled);
}
