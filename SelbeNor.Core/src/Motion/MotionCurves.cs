using System;

namespace SelbeNor.Core.Motion;

/// <summary>
/// A CSS-style cubic-bezier timing curve over the unit interval.
/// </summary>
public sealed class CubicBezier
{
    /// <summary>
    /// SolveX assumes x(s) rises over [0, 1], which holds when X1 and X2 lie in [0, 1]. The
    /// constructor does not check this.
    /// </summary>
    public CubicBezier(double x1, double y1, double x2, double y2)
    {
        X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }

    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }

    /// <summary>Eased progress at normalized time <paramref name="t"/> in [0, 1].</summary>
    public double Evaluate(double t)
    {
        // Pinning the ends returns exactly 0 and 1 whatever the solver's tolerance, and clamps
        // times outside [0, 1].
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        return Sample(Y1, Y2, SolveX(t));
    }

    // Cubic Bezier with P0 = 0 and P3 = 1:
    // B(s) = 3(1-s)^2 s a + 3(1-s) s^2 b + s^3
    private static double Sample(double a, double b, double s)
    {
        var c = 1 - s;
        return 3 * c * c * s * a + 3 * c * s * s * b + s * s * s;
    }

    /// <summary>
    /// This is the derivative of Sample with respect to s, and Newton's step divides by it.
    /// </summary>
    private static double Slope(double a, double b, double s)
    {
        var c = 1 - s;
        return 3 * c * c * a + 6 * c * s * (b - a) + 3 * s * s * (1 - b);
    }

    // Newton's iteration, falling back to bisection for flat regions.
    private double SolveX(double x)
    {
        // Newton starts at s = x, which is close to the root for near-linear curves.
        var s = x;
        for (var i = 0; i < 8; i++)
        {
            var diff = Sample(X1, X2, s) - x;
            if (Math.Abs(diff) < 1e-6) return s;
            var slope = Slope(X1, X2, s);
            // A near-flat slope would throw s far off, so the search hands over to bisection.
            if (Math.Abs(slope) < 1e-6) break;
            s -= diff / slope;
        }
        // Bisection restarts from s = x over all of [0, 1]. Forty halvings narrow the bracket to
        // about 2e-12, so the 1e-7 test usually ends it sooner.
        var lo = 0.0; var hi = 1.0; s = x;
        for (var i = 0; i < 40; i++)
        {
            var value = Sample(X1, X2, s);
            if (Math.Abs(value - x) < 1e-7) break;
            if (value < x) lo = s; else hi = s;
            s = (lo + hi) / 2;
        }
        return s;
    }
}

/// <summary>
/// Parametrisation of the platform spring animation as a value-versus-time curve.
/// </summary>
public static class SpringCurve
{
    /// <summary>Eased progress at <paramref name="seconds"/> elapsed, at rest by settle time.</summary>
    public static double Value(SpringSpec spring, double seconds)
    {
        if (seconds <= 0) return 0;
        // Response is the undamped period and must be positive. For example, 0.4 s gives omega ≈
        // 15.71 rad/s.
        var omega = 2 * Math.PI / spring.Response;
        // Values above 1 are treated as critical, so the square root below never sees a negative.
        var zeta = Math.Clamp(spring.DampingFraction, 0.05, 1);
        // Near 1, wd tends to 0 and decay / wd blows up, so the critical form takes over.
        if (zeta >= 0.999)
        {
            // Critically damped.
            return 1 - Math.Exp(-omega * seconds) * (1 + omega * seconds);
        }
        var decay = zeta * omega;
        // For SpringDefault (0.4, 0.8), decay ≈ 12.57 and wd ≈ 9.42 rad/s.
        var wd = omega * Math.Sqrt(1 - zeta * zeta);
        return 1 - Math.Exp(-decay * seconds) *
            (Math.Cos(wd * seconds) + decay / wd * Math.Sin(wd * seconds));
    }

    /// <summary>Seconds until the response settles within <paramref name="tolerance"/>.</summary>
    public static double SettleSeconds(SpringSpec spring, double tolerance = 0.01)
    {
        // For SpringDefault at tolerance 0.01, the underdamped bound gives ln(100 / 0.6) / 12.57 ≈
        // 0.41 s.
        var omega = 2 * Math.PI / spring.Response;
        var zeta = Math.Clamp(spring.DampingFraction, 0.05, 1);
        if (zeta >= 0.999)
        {
            // There is no closed form here, so the loop steps in 1 ms until under tolerance and
            // stops at 5 s.
            var t = 0.0;
            while (t < 5 && Math.Exp(-omega * t) * (1 + omega * t) > tolerance) t += 0.001;
            return t;
        }
        // |1 - value| <= e^{-zeta w t} / sqrt(1 - zeta^2); settled once that bound is <= tol.
        return Math.Log(1 / (tolerance * Math.Sqrt(1 - zeta * zeta))) / (zeta * omega);
    }

    /// <summary>
    /// The response at normalized progress, with the settle time stretched over the
    /// logical animation duration (the shell's usual use).
    /// </summary>
    public static double Normalized(SpringSpec spring, double progress, double tolerance = 0.01)
    {
        if (progress <= 0) return 0;
        // Value at settle time is only within tolerance of 1, so the ends are pinned.
        if (progress >= 1) return 1;
        return Value(spring, progress * SettleSeconds(spring, tolerance));
    }
}
