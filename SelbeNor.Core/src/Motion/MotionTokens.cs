namespace SelbeNor.Core.Motion;

/// <summary>
/// One sealed timing source for the port (§1.2). Each property carries the upstream
/// anchor it ports - `+View.swift` for mobile files, `View.Animations.cs` or
/// `LibraryPage.cs` for .NET - and no shell screen carries a private duration (§1.4).
/// </summary>
/// <remarks>
/// Values are in milliseconds unless noted.
/// </remarks>
public static class MotionTokens
{
    /// <summary>Contract revision; changing any value below requires a revision bump (§22).</summary>
    public const int Revision = 1;

    // ---- Duration (`+View.swift:502-518`) -------------------------------
    /// <summary>value-change, breathing, focus fill.</summary>
    public const int Micro = 150;
    /// <summary>
    /// Exits run shorter than their entries: 120 here against Micro's 150.
    /// </summary>
    public const int MicroExit = 120;
    /// <summary>bulk transitions: sheets, route bodies.</summary>
    public const int Standard = 300;
    /// <summary>
    /// This is 200 against Standard's 300.
    /// </summary>
    public const int StandardExit = 200;
    /// <summary>overlays, settings.</summary>
    public const int FastExit = 180;
    /// <summary>splash - the InOut exception - and detail ambient-color fade.</summary>
    public const int Hero = 900;
    /// <summary>settle after the hero travel.</summary>
    public const int HeroLong = 1200;
    /// <summary>
    /// Focus in and out share 250 ms, the same as BackdropCrossfade and DialogIn.
    /// </summary>
    public const int FocusIn = 250;
    public const int FocusOut = 250;
    /// <summary>the Reduce Motion crossfade and the `+View.swift:541` distinctness term.</summary>
    public const int BackdropCrossfade = 250;

    /// <summary>Cascade delta (`+View.swift:1854`).</summary>
    public const int StaggerStep = 70;
    /// <summary>Sidebar login entrance and the room seats (§5.2, §10.7).</summary>
    public const int StaggerStepSlow = 100;
    /// <summary>Settings field cascade cadence, a local choice (§6.10).</summary>
    public const int FieldStagger = 80;
    /// <summary>Stagger cap: items past the 8th appear together (§3.3).</summary>
    public const int StaggerMaxItems = 8;

    /// <summary>skeleton shimmer period (`DesignSystem.swift:2743`, `LibraryPage.cs:2139`).</summary>
    public const int ShimmerLoop = 1300;
    /// <summary>signal-loader full arc (`DesignSystem.swift:5379`).</summary>
    public const int SignalLoaderLoop = 2000;
    /// <summary>toast exit; the entry is a spring (§1.2, §5.3).</summary>
    public const int ToastExit = 180;

    /// <summary>upstream `+View.swift:2515-2518`.</summary>
    public const int ReducedMotionFade = 200;

    // ---- Distance / scale (§1.2, §3.1) ----------------------------------
    public const double EnterOffset = 20;
    /// <summary>
    /// This matches PageSlide at 24, while EnterOffset stays at 20.
    /// </summary>
    public const double EnterOffsetLarge = 24;
    /// <summary>inputs lift, labels lower - 4 pt nearer the focus ring (§2.1).</summary>
    public const double FieldLift = 16;
    /// <summary>page fade + 24 pt slide: depth, scale to 0.96 (§4.1, §4.2).</summary>
    public const double PageSlide = 24;
    /// <summary>tab indicator slide (§4.4).</summary>
    public const double TabSlide = 16;
    /// <summary>
    /// MotionTiming.ShakeOffset defaults its amplitude to this value, not to ShakeAmplitude. Both
    /// are 8, so changing one means changing the other or that default.
    /// </summary>
    public const double ShakeDistance = 8;
    /// <summary>buttons (`DesignSystem.swift:422`).</summary>
    public const double PressScale = 0.96;
    /// <summary>LogoFocus (`LogoFocus.swift:37`).</summary>
    public const double FocusScale = 1.08;
    /// <summary>halo scales with the background dimming (§7.1).</summary>
    public const double BackgroundRecede = 0.94;
    /// <summary>dialog from-scale (§5.1).</summary>
    public const double DialogFrom = 0.96;
    /// <summary>movie-to-show handoff begins 1.06 -> 1.0 (§7.2).</summary>
    public const double HeroSettleFrom = 1.06;
    public const double BackdropSettleFrom = 1.04;

    // ---- Signature moments (§9) -----------------------------------------
    public const int ShakeCycles = 3;
    /// <summary>
    /// ShakeOffset reads ShakeDistance, not this value.
    /// </summary>
    public const double ShakeAmplitude = 8;
    /// <summary>
    /// With ShakeCycles at 3, each cycle takes 100 ms.
    /// </summary>
    public const int ShakeDuration = 300;
    /// <summary>ambient poster glow: max 15% opacity, bound to the poster (§9.2).</summary>
    public const double AmbientGlowMaxOpacity = 0.15;
    public const int AmbientGlowCrossfade = 300;
    /// <summary>2.3 s splash and its beat structure (§10.1).</summary>
    public const int SplashTotal = 2300;
    public const int SignalRingBurst = 600;
    public const int CheckDraw = 400;
    public const int RollUp = 800;
    /// <summary>
    /// Each hero slide dwells 8 s, in milliseconds like the other durations.
    /// </summary>
    public const int HeroCarouselDwell = 8000;
    /// <summary>Session-only last-browse highlight, no pulse after the initial settle (§10.4).</summary>
    public const int RowHighlight = 180;

    /// <summary>Adult overlay, its content cascade anchors (`LibraryPage.cs:885`).</summary>
    public const int DialogIn = 250;
    /// <summary>Room cards (§10.7).</summary>
    public const int CardRise = 350;

    /// <summary>Details player controls reveal (§9.4, `View.Animations.cs:1586`).</summary>
    public const int ControlsStep = 60;
    /// <summary>
    /// From here the distance and scale values are in points or unitless, not milliseconds.
    /// </summary>
    public const double ControlsOffset = 16;
    public const double ControlsCenterFrom = 0.9;
    /// <summary>Login seat drop (`View.Welcome.cs:69`).</summary>
    public const int CodeSlotDrop = 120;
    /// <summary>Room empty-state float (§10.4, `View.Rooms.cs:263`).</summary>
    public const int EmptyFloatLoop = 3000;
    public const double EmptyFloatDistance = 4;
    /// <summary>
    /// These are unitless scales: the pop starts at 0.6 and peaks at 1.2.
    /// </summary>
    public const double FavoritePopFrom = 0.6;
    public const double FavoritePopPeak = 1.2;
    /// <summary>Six 3 pt gold dots, 60 degrees apart, 18 pt out (§10.6).</summary>
    public const int FavoriteBurstDots = 6;
    public const double CaptionRise = 6;

    // ---- Springs & curves (§1.2, §8) ------------------------------------
    public static readonly SpringSpec SpringDefault = new(0.4, 0.8);
    /// <summary>
    /// Lower damping overshoots more, so 0.75 bounces past SpringDefault's 0.8. SpringSettle's 1.0
    /// takes SpringCurve's critically damped branch, with no overshoot.
    /// </summary>
    public static readonly SpringSpec SpringBouncy = new(0.4, 0.75);
    public static readonly SpringSpec SpringSettle = new(0.35, 1.0);

    // Rebuilt from upstream `cubic-bezier(0.22, 1, 0.36, 1)` (View.Animations.cs:2507),
    // `(0.55, 0, 1, 0.45)` and the Standard `(0.2, 0, 0, 1)` curve.
    public static readonly CubicBezier EaseEnter = new(0.22, 1, 0.36, 1);
    /// <summary>
    /// All control x values lie in [0, 1], as SolveX expects. EaseEnter's y values of 1 make it
    /// rise fast and flatten, while EaseExit starts slow and ends fast.
    /// </summary>
    public static readonly CubicBezier EaseExit = new(0.55, 0, 1, 0.45);
    public static readonly CubicBezier EaseStandard = new(0.2, 0, 0, 1);
}
