/*
 * Tests for ClickFilterEngine joined with the real settings, log, analytics, calibration and
 * diagnostics services through FilterRig, over a settings file in a temporary folder. Each test
 * sends events with explicit timestamps through the rig helpers. Timers are stood in for by
 * calling ProcessDeferredPress or ProcessDeferredRelease at chosen times. Results are read back
 * from the decisions and from the services the engine feeds. Covered: held-back bounces and their
 * restoration, drag protection with its deferred release, wheel tick filtering, double-click
 * classification, calibration sessions and threshold rules.
 */
using TordaTix.Abstractions.Models;
using TordaTix.Core.Analytics;
using TordaTix.Core.Calibration;
using TordaTix.Core.Diagnostics;
using TordaTix.Core.Drag;
using TordaTix.Core.Filtering;
using TordaTix.Core.Logging;
using TordaTix.Core.Settings;
using TordaTix.Platform.Windows.Settings;
using Xunit;
using static TordaTix.Abstractions.Models.FilterDecisionKind;

namespace TordaTix.Tests;

/// <summary>
/// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a fresh temporary folder.
/// </summary>
internal static class TempConfig
{
    /// <summary>
    /// A GUID keeps each folder unique. The variable is process-wide, which is why test
    /// parallelization is turned off for the assembly.
    /// </summary>
    public static string Create()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tordatix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        return folder;
    }
}

/// <summary>
/// The filter services joined as the program joins them, over a settings file in a temporary folder.
/// </summary>
internal sealed class FilterRig : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder is set before the settings
    /// store is created.
    /// </summary>
    private readonly string _folder = TempConfig.Create();

    public FilterRig(Func<AppSettings, AppSettings>? configure = null)
    {
        // The same timing options go to the validator and to diagnostics.
        var timing = new InputTimingOptions();
        Settings = new SettingsService(new SettingsValidator(timing), new JsonSettingsStore());
        if (configure is not null)
        {
            // The change is applied before the other services are built, so all of them start from
            // the changed settings.
            Settings.Update(configure(Settings.GetCurrent()));
        }

        Diagnostics = new DiagnosticsService(Settings, timing);
        Log = new ClickLogService(Settings);
        Analytics = new ClickAnalyticsService(Settings);
        Calibration = new CalibrationSessionService(Settings, new ThresholdRecommendationService());
        // The engine feeds the log, analytics, calibration and diagnostics on each event, and
        // those are what the tests read.
        Engine = new ClickFilterEngine(Settings, new ButtonStateTracker(), new DragProtectionService(), Log, Analytics, Calibration, Diagnostics);
    }

    public SettingsService Settings { get; }
    public DiagnosticsService Diagnostics { get; }
    public ClickLogService Log { get; }
    public ClickAnalyticsService Analytics { get; }
    public CalibrationSessionService Calibration { get; }
    public ClickFilterEngine Engine { get; }

    public FilterDecision Down(long ms, MouseButton button = MouseButton.Left, int x = 0, int y = 0) =>
        Engine.ProcessEvent(new MouseInputEvent(ms, MouseAction.Down, button, x, y));

    /// <summary>
    /// Up and Wheel events always sit at (0,0). Emitted releases therefore compare equal to events
    /// at (0,0).
    /// </summary>
    public FilterDecision Up(long ms, MouseButton button = MouseButton.Left) =>
        Engine.ProcessEvent(new MouseInputEvent(ms, MouseAction.Up, button, 0, 0));

    public FilterDecision Move(long ms, int x, int y) =>
        Engine.ProcessEvent(new MouseInputEvent(ms, MouseAction.Move, MouseButton.None, x, y));

    public FilterDecision Wheel(long ms, int delta) =>
        Engine.ProcessEvent(new MouseInputEvent(ms, MouseAction.Wheel, MouseButton.None, 0, 0, delta));

    public void Dispose()
    {
        // The directory is deleted recursively. The variable keeps naming it until the next
        // Create.
        Directory.Delete(_folder, true);
    }
}

public sealed class FilterJobTests
{
    [Fact]
    public void BounceInsideRange_IsHeldBack_AndWholeClickDroppedWhenReleasedFirst()
    {
        using var rig = new FilterRig();
        // A calibration session with a target of 5 samples, so the bounce below is also captured.
        rig.Calibration.StartSession(MouseButton.Left, 5);

        Assert.Equal(Allowed, rig.Down(1000).Kind);
        Assert.False(rig.Up(1080).ShouldBlock);
        // The press comes 20 ms after the release at 1080. It is held back, with a deferred press
        // due 150 ms later, at 1250.
        var bounce = rig.Down(1100);
        Assert.True(bounce.ShouldBlock);
        Assert.Equal(SuppressedAsFalseDoubleClick, bounce.Kind);
        Assert.Equal(20, bounce.IntervalSinceLastUpMilliseconds);
        Assert.Equal(new DeferredMouseButtonPress(MouseButton.Left, 150), bounce.DeferredPress);
        // The release arrives before the deferred press is due, so the whole click is dropped and
        // the later call returns null.
        var release = rig.Up(1130);
        Assert.True(release.ShouldBlock);
        Assert.Equal(SuppressedFalseDoubleClickUp, release.Kind);
        Assert.Null(rig.Engine.ProcessDeferredPress(MouseButton.Left, 1250));

        Assert.Equal([SuppressedAsFalseDoubleClick, SuppressedFalseDoubleClickUp], rig.Log.GetRepairSnapshot().Select(e => e.DecisionKind));
        var analytics = rig.Analytics.GetSnapshot();
        Assert.Equal(1, analytics.FilteredFalseDoubleClickCount);
        Assert.Equal(1, analytics.AllowedClickCount);
        var calibration = rig.Calibration.GetState();
        Assert.Equal(1, calibration.CapturedSampleCount);
        Assert.Equal(1, calibration.SuspectedBounceSampleCount);
        var issue = rig.Diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left, true).Issues
            .Single(i => i.IssueKind == DiagnosticsIssueKind.FalseDoubleClick);
        Assert.Equal(1, issue.ErrorCount);
        Assert.Equal(20, Assert.Single(issue.IntervalCounts).Key);
    }

    [Theory]
    [InlineData(MouseButton.Left)]
    [InlineData(MouseButton.Middle)]
    public void BounceWhoseButtonStaysDown_IsRestoredOnce_AndCountedAsOneAllowedClick(MouseButton button)
    {
        using var rig = new FilterRig();
        // The button stays down after the bounce, so only the first click counts as allowed so
        // far.
        rig.Down(1000, button);
        rig.Up(1080, button);
        rig.Down(1100, button, 5, 6);
        Assert.Equal(1, rig.Analytics.GetSnapshot().AllowedClickCount);

        // The restore re-emits the original down, keeping its time and position (1100, 5, 6). Its
        // duration is 1250 - 1100 = 150, and a second call returns null.
        var restored = rig.Engine.ProcessDeferredPress(button, 1250);
        Assert.NotNull(restored);
        Assert.False(restored.ShouldBlock);
        Assert.Equal(ReturnedAfterFalseDoubleClick, restored.Kind);
        Assert.Equal(new MouseInputEvent(1100, MouseAction.Down, button, 5, 6), restored.Event);
        Assert.Equal(150, restored.PressDurationMilliseconds);
        Assert.Null(rig.Engine.ProcessDeferredPress(button, 1260));
        // The duration is measured from the original press: 1280 - 1100 = 180.
        var release = rig.Up(1280, button);
        Assert.Equal(Allowed, release.Kind);
        Assert.Equal(180, release.PressDurationMilliseconds);

        var analytics = rig.Analytics.GetSnapshot();
        Assert.Equal(2, analytics.AllowedClickCount);
        Assert.Equal(0, analytics.FilteredFalseDoubleClickCount);
        Assert.Equal([SuppressedAsFalseDoubleClick, ReturnedAfterFalseDoubleClick], rig.Log.GetRepairSnapshot().Select(e => e.DecisionKind));
    }

    [Theory]
    [InlineData(MouseButton.Left)]
    [InlineData(MouseButton.Middle)]
    public void ProtectedDrag_SwallowsShortReleaseAndRePress_AndEmitsLoneReleaseAtDeadline(MouseButton button)
    {
        using var rig = new FilterRig();
        rig.Down(1000, button);
        // The move comes 400 ms after the press and 10 px away, which enters protection.
        Assert.Equal(EnteredDragProtection, rig.Move(1400, 10, 0).Kind);

        // The release is held, with a deferred release 50 ms later, due at 1550.
        var release = rig.Up(1500, button);
        Assert.True(release.ShouldBlock);
        Assert.Equal(SuppressedDuringDragProtection, release.Kind);
        Assert.Equal(new DeferredMouseButtonRelease(button, 50), release.DeferredRelease);
        var rePress = rig.Down(1520, button);
        Assert.True(rePress.ShouldBlock);
        Assert.Equal(SuppressedDuringDragProtection, rePress.Kind);
        // The re-press at 1520 cancelled that deferred release.
        Assert.Null(rig.Engine.ProcessDeferredRelease(button, 1550));

        Assert.True(rig.Up(1800, button).ShouldBlock);
        // The call at 1830 emits an Up stamped 1850, which is the held release at 1800 plus 50,
        // not the call time. The duration is 1850 - 1000 = 850.
        var emitted = rig.Engine.ProcessDeferredRelease(button, 1830);
        Assert.NotNull(emitted);
        Assert.False(emitted.ShouldBlock);
        Assert.Equal(ReleasedDragProtection, emitted.Kind);
        Assert.Equal(new MouseInputEvent(1850, MouseAction.Up, button, 0, 0), emitted.Event);
        Assert.Equal(850, emitted.PressDurationMilliseconds);
        Assert.Null(rig.Engine.ProcessDeferredRelease(button, 1900));

        var analytics = rig.Analytics.GetSnapshot();
        Assert.Equal(1, analytics.CorrectedDragCount);
        Assert.Equal(1, analytics.TotalDragCount);
        var hold = rig.Log.GetHoldSnapshot();
        Assert.Equal(5, hold.Count);
        Assert.Equal(850, hold[^1].DisplayIntervalMilliseconds);
    }

    [Fact]
    public void HeldReleaseSettledByAPressBeforeItsTimer_IsStillEmittedByTheTimer()
    {
        // With a 50 ms activation delay, the move at 1100 enters protection and the release at
        // 1120 is due at 1170.
        using var rig = new FilterRig(s => s with { LeftButton = s.LeftButton with { DragActivationDelayMilliseconds = 50 } });
        rig.Down(1000);
        Assert.Equal(EnteredDragProtection, rig.Move(1100, 10, 0).Kind);
        Assert.True(rig.Up(1120).ShouldBlock);
        // The timer due at 1170 runs late: a bounce press and its release come first and are dropped.
        Assert.Equal(SuppressedAsFalseDoubleClick, rig.Down(1175).Kind);
        Assert.Equal(SuppressedFalseDoubleClickUp, rig.Up(1200).Kind);

        // The late timer call at 1210 still emits the release stamped 1170, and only once.
        var emitted = rig.Engine.ProcessDeferredRelease(MouseButton.Left, 1210);
        Assert.NotNull(emitted);
        Assert.Equal(ReleasedDragProtection, emitted.Kind);
        Assert.Equal(new MouseInputEvent(1170, MouseAction.Up, MouseButton.Left, 0, 0), emitted.Event);
        Assert.Null(rig.Engine.ProcessDeferredRelease(MouseButton.Left, 1220));
    }

    [Fact]
    public void Wheel_DropsExtraAndReverseTicksInsideTheirWindows_AndLogsThem()
    {
        using var rig = new FilterRig();
        Assert.Equal(Allowed, rig.Wheel(1000, 120).Kind);
        // A same-direction tick 10 ms later is dropped as extra. The reverse tick 12 ms after the
        // allowed tick at 1000 is dropped too.
        var extra = rig.Wheel(1010, 120);
        Assert.True(extra.ShouldBlock);
        Assert.Equal(SuppressedAsExtraWheelTick, extra.Kind);
        var reverse = rig.Wheel(1012, -120);
        Assert.True(reverse.ShouldBlock);
        Assert.Equal(SuppressedAsReverseWheelTick, reverse.Kind);
        Assert.Equal(Allowed, rig.Wheel(1030, -120).Kind);

        Assert.Equal([Allowed, SuppressedAsExtraWheelTick, SuppressedAsReverseWheelTick, Allowed],
            rig.Log.GetWheelSnapshot().Select(e => e.DecisionKind));
        // Both intervals are measured from the allowed tick at 1000.
        Assert.Equal([10L, 12L], rig.Log.GetRepairSnapshot().Select(e => e.IntervalSinceLastUpMilliseconds!.Value));
    }

    [Theory]
    [InlineData(0, 50, SuppressedAsFalseDoubleClick)]
    [InlineData(0, 51, AllowedAsRealDoubleClick)]
    [InlineData(10, 9, AllowedAsRealDoubleClick)]
    [InlineData(0, 500, AllowedAsRealDoubleClick)]
    [InlineData(0, 501, Allowed)]
    public void SecondPress_IsJudgedByButtonRangeAndSystemDoubleClickTime(int rangeStart, int interval, FilterDecisionKind expected)
    {
        using var rig = new FilterRig(s => s with { LeftButton = s.LeftButton with { RangeStartMilliseconds = rangeStart } });
        rig.Down(1000);
        rig.Up(1080);

        // The cases put the default range edge between 50 and 51 ms and the double-click time edge
        // between 500 and 501. A raised range start of 10 lets a 9 ms gap pass as a real double
        // click.
        var press = rig.Down(1080 + interval);

        Assert.Equal(expected, press.Kind);
        Assert.Equal(expected == SuppressedAsFalseDoubleClick, press.ShouldBlock);
        Assert.Equal(expected == AllowedAsRealDoubleClick ? 1 : 0, rig.Analytics.GetSnapshot().RealDoubleClickCount);
    }

    [Fact]
    public void ButtonWithBothFixesOff_PassesEverything()
    {
        // With both fixes off, the move does not protect and the release passes. The re-press 10
        // ms later is a real double click, and no deferred release is left.
        using var rig = new FilterRig(s => s with { LeftButton = s.LeftButton with { IsEnabled = false, IsDragFixEnabled = false } });
        rig.Down(1000);
        rig.Move(1400, 10, 0);
        Assert.Equal(Allowed, rig.Up(1500).Kind);
        Assert.Equal(AllowedAsRealDoubleClick, rig.Down(1510).Kind);
        Assert.Null(rig.Engine.ProcessDeferredRelease(MouseButton.Left, 1600));
        Assert.Empty(rig.Log.GetRepairSnapshot());
    }

    [Fact]
    public void DragProtection_NeedsActivationDelayAndMovement_WhileAMovedPressStillHoldsItsRelease()
    {
        using var rig = new FilterRig();
        rig.Down(1000);
        // From the press point, a move of (3,3) leaves protection off and (3,4) turns it on. The
        // later move is Allowed while protection holds.
        Assert.Equal(Allowed, rig.Move(1400, 3, 3).Kind);
        Assert.Equal(EnteredDragProtection, rig.Move(1500, 3, 4).Kind);
        Assert.Equal(Allowed, rig.Move(1600, 30, 30).Kind);

        using var early = new FilterRig();
        early.Down(1000);
        // This move comes only 100 ms after the press, so the release passes.
        Assert.Equal(Allowed, early.Move(1100, 1, 1).Kind);
        Assert.Equal(Allowed, early.Up(1150).Kind);
        early.Down(2000);
        // This move is also before the delay, yet the release 150 ms after the press is still
        // held.
        Assert.Equal(Allowed, early.Move(2100, 20, 0).Kind);
        Assert.Equal(SuppressedDuringDragProtection, early.Up(2150).Kind);
    }

    [Fact]
    public void RePressAfterReleaseTimeout_EndsTheDrag_AndPassesAsPressAfterCompletedHold()
    {
        using var rig = new FilterRig();
        rig.Down(1000);
        rig.Move(1400, 10, 0);
        Assert.True(rig.Up(1500).ShouldBlock);

        // The re-press comes after the 50 ms timeout. Its interval, 50, is counted from the
        // deadline at 1550, not from the release at 1500, and the drag has ended, so the timer
        // call gives null.
        var press = rig.Down(1600);

        Assert.False(press.ShouldBlock);
        Assert.Equal(AllowedAfterCompletedHold, press.Kind);
        Assert.Equal(50, press.IntervalSinceLastUpMilliseconds);
        Assert.Null(rig.Engine.ProcessDeferredRelease(MouseButton.Left, 1550));
    }

    [Fact]
    public void WheelState_IsMeasuredFromLastAllowedTick_AndForgottenWhenTimeRunsBackwards()
    {
        // The extra-tick filter is off. A zero delta is ignored, and the same-direction tick 5 ms
        // later passes.
        using var rig = new FilterRig(s => s with { Wheel = s.Wheel with { IsExtraTickFilterEnabled = false } });
        Assert.Equal(Ignored, rig.Wheel(900, 0).Kind);
        Assert.Equal(Allowed, rig.Wheel(1000, 120).Kind);
        Assert.Equal(Allowed, rig.Wheel(1005, 120).Kind);
        Assert.Equal(SuppressedAsReverseWheelTick, rig.Wheel(1010, -120).Kind);
        // Both reverse ticks are measured from the last allowed tick at 1005, not from the dropped
        // one at 1010.
        Assert.Equal(SuppressedAsReverseWheelTick, rig.Wheel(1020, -120).Kind);
        // A time earlier than the last tick resets the wheel state, so the reverse tick passes.
        Assert.Equal(Allowed, rig.Wheel(500, -120).Kind);
    }

    [Fact]
    public void CalibrationSession_CollectsIntervalsUntilTarget_ThenStops()
    {
        using var rig = new FilterRig();
        // The gaps are 20 ms, a bounce, and 80 ms (1210 - 1130), a real double click. The second
        // sample completes the session, and later input leaves its state unchanged.
        rig.Calibration.StartSession(MouseButton.Left, 2);
        rig.Down(1000);
        rig.Up(1080);
        rig.Down(1100);
        rig.Up(1130);
        rig.Down(1210);

        var state = rig.Calibration.GetState();
        Assert.False(state.IsActive);
        Assert.True(state.IsCompleted);
        Assert.Equal(2, state.CapturedSampleCount);
        Assert.Equal(1, state.SuspectedBounceSampleCount);
        Assert.Equal(1, state.RealDoubleClickSampleCount);
        Assert.Equal(50, state.Recommendation!.RecommendedThresholdMilliseconds);
        rig.Up(1260);
        rig.Down(1300);
        Assert.Equal(state, rig.Calibration.GetState());

        // Without a count the target is 150. Stopping early leaves the session neither active nor
        // completed.
        rig.Calibration.StartSession(MouseButton.Right);
        Assert.Equal(150, rig.Calibration.GetState().TargetSampleCount);
        var stopped = rig.Calibration.StopSession();
        Assert.False(stopped.IsActive);
        Assert.False(stopped.IsCompleted);
    }

    [Fact]
    public void ThresholdRules_RecommendP90PlusMargin_AndRaiseOnlyInsideRange()
    {
        var service = new ThresholdRecommendationService();
        // Ten samples count as bounces and the 90 ms sample does not. The recommendation comes out
        // at 34.
        var recommendation = service.Calculate(MouseButton.Left, [21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 90],
            new ButtonFilterSettings(), new CalibrationSettings { MaximumRecommendedThresholdMilliseconds = 100 });
        Assert.Equal(34, recommendation.RecommendedThresholdMilliseconds);
        Assert.Equal(10, recommendation.SuspectedBounceSampleCount);
        Assert.Equal(11, recommendation.CapturedSampleCount);

        // The raise goes to one above the observed value, is capped at the maximum, and fails when
        // nothing would rise. On failure the out value stays at the current threshold.
        Assert.True(AutoCalibrationThresholdPolicy.TryRaise(80, 95, 120, out var raised));
        Assert.Equal(96, raised);
        Assert.True(AutoCalibrationThresholdPolicy.TryRaise(80, 120, 120, out raised));
        Assert.Equal(120, raised);
        Assert.False(AutoCalibrationThresholdPolicy.TryRaise(120, 120, 120, out raised));
        Assert.False(AutoCalibrationThresholdPolicy.TryRaise(80, 79, 120, out raised));
        Assert.Equal(80, raised);
    }
}
