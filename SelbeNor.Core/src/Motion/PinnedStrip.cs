using System;

namespace SelbeNor.Core.Motion;

/// <summary>
/// The library's collapsing pinned strip (§5.1): while the catalog scrolls, the
/// search field and the Adult entry become one pill at the top edge; scrolling back
/// to the top expands it again. The decisions are the upstream platforms' own
/// (MOTION.md §11.9), factored here so the treatment stays parity-testable.
/// </summary>
public static class PinnedStrip
{
    /// <summary>Scroll offset past which the strip collapses.</summary>
    public const double CollapseAfter = 24;

    /// <summary>The pill is back to full size when the rows are this near the top.</summary>
    public const double ExpandAt = 1;

    /// <summary>
    /// Whether the strip shows collapsed, as one pill (upstream
    /// <c>ShouldCollapse</c>). The bar holds while it is shown and recedes once
    /// less than its height of scrollable content would remain, so the pill is
    /// never its own end-of-list spacer.
    /// </summary>
    public static bool Collapsed(bool collapsed, double offset, double scrollable, double stripHeight)
        => collapsed
            ? offset > ExpandAt
            : offset > CollapseAfter && scrollable > stripHeight + CollapseAfter;

    /// <summary>
    /// Where the rows sit while the strip collapses (upstream <c>StripTravel</c>):
    /// the first offsets collapse the strip alone so the pill shrinks in place,
    /// the rest moves the rows up with it.
    /// </summary>
    public static (double Recession, double BodyTravel) Split(double travel, double stripHeight)
    {
        // The first stripHeight of travel collapses the strip alone, and a negative height counts
        // as 0. Travel 30 with height 24 gives (24, 6).
        var recession = Math.Clamp(travel, 0, Math.Max(0, stripHeight));
        // Negative travel yields (0, 0) rather than moving the rows down.
        return (recession, Math.Max(0, travel - recession));
    }

    /// <summary>How far the rows may travel once the strip is collapsed.</summary>
    public static double Range(double extent, double viewport, double collapse)
        => Math.Max(0, extent - viewport + collapse);
}
