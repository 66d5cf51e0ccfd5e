using System;

namespace SelbeNor.Core.Motion;

/// <summary>
/// Pure timing maths shared by the shells (§8, §11.10).
/// </summary>
public static class MotionTiming
{
    /// <summary>Duration under Reduce Motion: upstream runs a fade-only 200 ms at most.</summary>
    public static int Duration(int normalMs, bool reduced, MotionKind kind = MotionKind.Move)
        => reduced ? (kind == MotionKind.Fade ? MotionTokens.ReducedMotionFade : 0) : normalMs;

    /// <summary>
    /// Under Reduce Motion only fades survive; presence changes update instantly
    /// and translation, scale and stagger delays vanish.
    /// </summary>
    public static bool Runs(bool reduced, MotionKind kind) => !reduced || kind == MotionKind.Fade;

    /// <summary>
    /// Stagger delay for an item, or -1 past the cap: the first
    /// <paramref name="maxItems"/> items cascade at <paramref name="stepMs"/>
    /// intervals and the rest appear together (§3).
    /// </summary>
    public static int StaggerDelay(int index, int stepMs = MotionTokens.StaggerStep, int maxItems = MotionTokens.StaggerMaxItems)
    {
        // Negative indices, and indices at or past the cap, return -1 rather than a delay. With
        // the defaults, index 7 waits 490 ms and index 8 gets -1.
        if (index < 0 || index >= maxItems) return -1;
        return index * stepMs;
    }

    /// <summary>
    /// Diagonal-cascade rank of a grid cell: arrival nearest the navigation anchor
    /// first, mirrored at the right under RTL (§3.3).
    /// </summary>
    public static int DiagonalIndex(int row, int column, int columns, bool rightToLeft)
    {
        // Under RTL the column counts from the right edge, and a column past the grid clamps to 0.
        // With 5 columns, column 4 gives 0.
        var col = rightToLeft ? Math.Max(0, columns - 1 - column) : column;
        return row + col;
    }

    /// <summary>Sine envelope of the negative-feedback shake (§5.4, §11.4).</summary>
    public static double ShakeOffset(double progress, int cycles = MotionTokens.ShakeCycles,
        double amplitude = MotionTokens.ShakeDistance)
    {
        // The offset is zero at both ends so the element starts and rests in place, and the
        // amplitude decays linearly. Progress 1/12 with 3 cycles gives 8 × 11/12 ≈ 7.33.
        if (progress <= 0 || progress >= 1) return 0;
        return amplitude * (1 - progress) * Math.Sin(progress * cycles * 2 * Math.PI);
    }

    /// <summary>Roll-Up number value: easeOut (`.enter`) between 0 and the target (§10.3).</summary>
    public static long RollUp(long target, double progress)
    {
        if (progress <= 0) return 0;
        if (progress >= 1) return target;
        // Math.Round defaults to banker's rounding, so a midpoint such as 2.5 shows 2.
        return (long)Math.Round(target * MotionTokens.EaseEnter.Evaluate(progress));
    }

    /// <summary>
    /// Tab navigation slides toward the tab's physical direction: integer
    /// comparison in LTR, the same comparison with its sign reversed under RTL (§4, §6).
    /// </summary>
    public static int TabDirection(int from, int to, bool rightToLeft)
    {
        // Only the sign is kept, so the distance between tabs does not matter, and the same tab
        // gives 0, meaning no slide.
        var delta = Math.Sign(to - from);
        return rightToLeft ? -delta : delta;
    }
}

/// <summary>
/// Decides whether repeated directional input should travel with brief animation
/// or snap to the target (§11.2).
/// </summary>
public static class KeyRepeatPolicy
{
    /// <summary>OS-class repeat intervals fall below this threshold.</summary>
    public const int BurstThresholdMs = 120;

    /// <summary>
    /// A repeat flag snaps whatever the timing, and a negative interval never counts as a burst.
    /// </summary>
    public static bool ShouldSnap(bool isRepeat, double msSinceLastNavigation)
        => isRepeat || (msSinceLastNavigation >= 0 && msSinceLastNavigation < BurstThresholdMs);
}
