namespace SelbeNor.Core.Motion;

/// <summary>Default spring parameters (§1.2, §2).</summary>
/// <param name="Response">Seconds per oscillation cycle (`.spring(response:dampingFraction:)`).</param>
/// <param name="DampingFraction">Damping ratio: <c>1.0</c> = critically damped (no overshoot).</param>
public readonly record struct SpringSpec(double Response, double DampingFraction);

/// <summary>
/// What kind of motion an animation is, so Reduce Motion can keep fades and
/// collapse everything else (§1.1, MOTION.md §11.3).
/// </summary>
public enum MotionKind
{
    /// <summary>Opacity-only change: survives Reduce Motion.</summary>
    Fade,
    /// <summary>Translation.</summary>
    Move,
    /// <summary>Linear indicator travel (tab slide).</summary>
    Travel,
    /// <summary>
    /// Like every kind except Fade, Scale gets no duration under Reduce Motion in MotionTiming.
    /// </summary>
    Scale,
    /// <summary>Low-amplitude sine (shake).</summary>
    Feedback,
    /// <summary>Low-amplitude loop (empty-state float).</summary>
    Float,
    /// <summary>
    /// These loops are not exempt either, because MotionTiming.Runs keeps only Fade when Reduce
    /// Motion is on.
    /// </summary>
    Breathing,
    Shimmer,
    Stagger,
    Loader,
    /// <summary>Number interpolation (Roll-Up, clock).</summary>
    Number,
    /// <summary>Draw-on stroke (adult check).</summary>
    Stroke,
}
