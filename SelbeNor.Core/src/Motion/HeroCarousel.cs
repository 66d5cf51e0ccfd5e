namespace SelbeNor.Core.Motion;

/// <summary>
/// Behavior for the hero banner.
/// </summary>
/// <remarks>
/// Paused on hover, inactive window, or reduced motion, and once the rows are
/// entered unless focus is back on the hero buttons.
/// </remarks>
public static class HeroCarousel
{
    /// <summary>True while the slides advance on their own.</summary>
    public static bool Rotates(
        int featuredCount, bool rowsEntered, bool focusOnHeroButtons,
        bool hovering, bool appActive, bool reduceMotion) =>
        featuredCount > 1 && appActive && !hovering && !reduceMotion &&
        (!rowsEntered || focusOnHeroButtons);

    /// <summary>Slide after a manual swipe, wrapping around.</summary>
    public static int Next(int current, int count)
    {
        // No slides gives -1, not an index, so callers must check the result before indexing.
        if (count <= 0) return -1;
        // An out-of-range current restarts at slide 0 instead of advancing. In range, slide 4 of 5
        // wraps to 0.
        if (current < 0 || current >= count) return 0;
        return (current + 1) % count;
    }
}
