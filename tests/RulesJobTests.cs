/*
 * Pins the rules behind the player, motion and language layers by calling static helpers and small
 * stateful objects with fixed inputs and checking exact outputs. Only the log test touches disk:
 * it starts the log in a fresh temporary folder, writes one line and polls the file, because the
 * text reaches disk some time after the call. The other tests share no state.
 */
using SelbeNor.Core.Diagnostics;
using SelbeNor.Core.Localization;
using SelbeNor.Core.Motion;
using SelbeNor.Core.Playback;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The log, the player's rules, motion timing and the interface language.</summary>
public sealed class RulesJobTests
{
    [Fact]
    public void TheLogNeverHoldsCredentials()
    {
        // A fresh folder keeps the read from picking up an older log file.
        var folder = Directory.CreateTempSubdirectory("selbenor-log-").FullName;
        Log.Start(folder);
        // Registering the value first lets the log mask it wherever it appears, not only after a
        // password key.
        Log.AddSecret("hunter2");
        Log.Warn("api", "GET http://tv.example/player_api.php?username=bob&password=hunter2 then /movie/bob/hunter2/9.mkv, token hunter2");
        Log.Flush();
        var text = "";
        // Polls up to 100 times at 20 ms, about two seconds, until the line's last word appears,
        // so a partly written file is not checked.
        for (var wait = 0; wait < 100 && !text.Contains("token"); wait++, Thread.Sleep(20))
            text = Log.CurrentFile is { } file && File.Exists(file) ? File.ReadAllText(file) : "";
        // Replacing the ampersand with a space means the stars must be the whole masked username
        // value.
        Assert.Contains("username=*** ", text.Replace("&", " "));
        Assert.Contains("/movie/***/***/9.mkv", text);
        Assert.DoesNotContain("hunter2", text);
        // The username is masked too, though it was never registered.
        Assert.DoesNotContain("bob", text);
    }

    [Fact]
    public void PlayerRulesCycleAspectZapRecallAndPlacePictures()
    {
        // Stepping back from Normal wraps round to FitHeight, and an unknown mode number parses to
        // Normal.
        Assert.Equal(AspectMode.FitHeight, AspectModes.Previous(AspectMode.Normal));
        Assert.Equal(AspectMode.Normal, AspectModes.Parse("7"));
        // Stretch ignores the 2.35 video and puts the screen's 1920:1080, reduced to 16:9, in the
        // first field; FitWidth on a 4:3 video puts it in the second, and a video wider than the
        // screen just fits.
        Assert.Equal(new AspectSettings("16:9", null), AspectModes.Settings(AspectMode.Stretch, 2.35, 1920, 1080));
        Assert.Equal(new AspectSettings(null, "16:9"), AspectModes.Settings(AspectMode.FitWidth, 4 / 3.0, 1920, 1080));
        Assert.Equal(AspectSettings.Fit, AspectModes.Settings(AspectMode.FitWidth, 2.35, 1920, 1080));
        // Both sides are divided by their greatest common divisor: 1366 and 768 share 2, giving
        // 683:384.
        Assert.Equal("683:384", AspectModes.Ratio(1366, 768));
        // 1440 × 4 / (1080 × 3) = 5760 / 3240 ≈ 1.778, that is 16:9.
        Assert.Equal(16 / 9.0, AspectModes.VideoAspect(1440, 1080, 4, 3), 6);

        var entry = new ChannelNumberEntry();
        // A leading zero is refused; 1, 2, 0 builds 120, still within the limit of 120.
        Assert.False(entry.Append(0, 120));
        Assert.True(entry.Append(1, 120) && entry.Append(2, 120) && entry.Append(0, 120));
        Assert.Equal(120, entry.Value);
        entry.Clear();
        Assert.True(entry.Append(1, 120) && entry.Append(3, 120));
        // After 1 and 3, a 0 would make 130, above 120, so it is refused.
        Assert.False(entry.Append(0, 120));
        // Resolve gives the position of the first channel with the typed number, index 2, though
        // 13 appears twice.
        Assert.Equal(2, entry.Resolve([5, 9, 13, 13]));

        // Stepping back from the first of ten wraps to index 9; with no channels the step gives
        // -1.
        Assert.Equal(9, ChannelZap.Step(0, -1, 10));
        Assert.Equal(-1, ChannelZap.Step(0, 1, 0));
        Assert.Equal(4, ChannelZap.NumberOf(0, 3));
        var recall = new ChannelRecall();
        // Moving to the channel already shown does not overwrite the one left, so recall from 7
        // targets 3; with three channels index 3 is out of range.
        recall.Moved(3, 7);
        recall.Moved(7, 7);
        Assert.Equal(3, recall.Target(7, 10));
        Assert.Null(recall.Target(7, 3));

        // The notice shows while paused by the viewer only until the seek has settled.
        Assert.True(BufferingNotice.Shows(true, pausedByViewer: true, seekSettled: false));
        Assert.False(BufferingNotice.Shows(true, pausedByViewer: true, seekSettled: true));
        // Right is left plus width, 0.7 + 0.4 = 1.1, not clipped to the screen.
        Assert.Equal(1.1, new PipRect(0.7, 0.2, 0.4, 0.3).Right, 9);
    }

    [Fact]
    public void MotionFollowsItsCurvesAndReducedMotion()
    {
        // Inputs outside 0 to 1 are clamped, and the standard curve covers at least half its
        // distance by half time.
        Assert.Equal(0, MotionTokens.EaseEnter.Evaluate(-1));
        Assert.Equal(1, MotionTokens.EaseEnter.Evaluate(2));
        Assert.InRange(MotionTokens.EaseStandard.Evaluate(0.5), 0.5, 1);
        Assert.Equal(0.41, SpringCurve.SettleSeconds(MotionTokens.SpringDefault), 2);
        Assert.Equal(1, SpringCurve.Normalized(MotionTokens.SpringSettle, 1));
        Assert.InRange(SpringCurve.Value(MotionTokens.SpringSettle, 5), 0.999, 1);

        // Reduced motion drops a plain duration to zero, but a fade keeps its own reduced
        // duration.
        Assert.Equal(0, MotionTiming.Duration(300, reduced: true));
        Assert.Equal(MotionTokens.ReducedMotionFade, MotionTiming.Duration(300, true, MotionKind.Fade));
        // 70 ms per index gives 7 × 70 = 490; index 8 is past the cap and returns -1.
        Assert.Equal(490, MotionTiming.StaggerDelay(7));
        Assert.Equal(-1, MotionTiming.StaggerDelay(8));
        Assert.Equal(0, MotionTiming.DiagonalIndex(0, 4, 5, rightToLeft: true));
        Assert.Equal(7.33, MotionTiming.ShakeOffset(1 / 12.0), 2);
        // In right-to-left layout moving from tab 1 to tab 3 runs in the negative direction.
        Assert.Equal(-1, MotionTiming.TabDirection(1, 3, rightToLeft: true));
        Assert.True(KeyRepeatPolicy.ShouldSnap(false, 80));
        Assert.False(KeyRepeatPolicy.ShouldSnap(false, -5));

        // The carousel wraps from the last of five items to the first, and stops rotating once the
        // rows are entered.
        Assert.Equal(0, HeroCarousel.Next(4, 5));
        Assert.False(HeroCarousel.Rotates(3, rowsEntered: true, focusOnHeroButtons: false, hovering: false, appActive: true, reduceMotion: false));
        // Splitting 30 with 24 gives 24 and the remaining 6; with the same sizes a third value of
        // 100 collapses the strip and 40 does not.
        Assert.Equal((24, 6), PinnedStrip.Split(30, 24));
        Assert.True(PinnedStrip.Collapsed(false, 30, 100, 24));
        Assert.False(PinnedStrip.Collapsed(false, 30, 40, 24));
    }

    [Fact]
    public void TheInterfaceLanguageAndArabicCounts()
    {
        // The first value decides when present, even against two Arabic values; a region tag,
        // spaces and case don't matter, and an empty first and null second fall through to the
        // third.
        Assert.False(UiLanguage.IsArabic("en", "ar", "ar"));
        Assert.True(UiLanguage.IsArabic(null, " Ar-SA ", "en"));
        Assert.False(UiLanguage.IsArabic(null, " ", "ar-SA"));
        Assert.True(UiLanguage.IsArabic("", null, " ar "));
        Assert.Equal(-1, UiLanguage.ReadingStep(5, rightToLeft: true));

        // 0 is Other, 1 One, 2 Two even when negative, 3–10 Few, 11–99 Many, 100 and 102 Other;
        // 103 is Few again because only its last two digits count.
        Assert.Equal([ArabicPlural.Other, ArabicPlural.One, ArabicPlural.Two, ArabicPlural.Few, ArabicPlural.Many, ArabicPlural.Other, ArabicPlural.Other, ArabicPlural.Few],
            new long[] { 0, 1, -2, 10, 11, 100, 102, 103 }.Select(UiLanguage.PluralOf));
        // For 2 the fourth argument comes back alone without digits, while 11 takes the digits, a
        // space and the last argument.
        Assert.Equal("حلقتان", UiLanguage.ArabicCount(2, "2", "حلقة", "حلقتان", "حلقات", "حلقة"));
        Assert.Equal("11 حلقة", UiLanguage.ArabicCount(11, "11", "حلقة", "حلقتان", "حلقات", "حلقة"));
        // 135 minutes is 2 hours and 15 minutes; whole hours drop the minutes part and zero gives
        // an empty string.
        Assert.Equal("2 س 15 د", UiLanguage.ArabicMinutes(135));
        Assert.Equal("2 س", UiLanguage.ArabicMinutes(120));
        Assert.Equal("", UiLanguage.ArabicMinutes(0));
    }
}
