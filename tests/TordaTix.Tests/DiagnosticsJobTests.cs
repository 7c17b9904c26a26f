/*
 * Tests for DiagnosticsService, either behind the full filter engine in a FilterRig or alone over
 * a fake store. They check the per-target tiles and detail snapshots and the per-issue collection
 * limit, with its clamping and saving. They also check clearing, including a clear that races a
 * background save, which must end with the cleared state saved last.
 */
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Diagnostics;
using TordaTix.Core.Settings;
using Xunit;
using static TordaTix.Abstractions.Models.DiagnosticsIssueKind;

namespace TordaTix.Tests;

public sealed class DiagnosticsJobTests
{
    /// <summary>
    /// Single throws unless the detail holds exactly one issue of the kind.
    /// </summary>
    private static DiagnosticsIssueSnapshot Issue(DiagnosticsDetailSnapshot detail, DiagnosticsIssueKind kind) =>
        detail.Issues.Single(issue => issue.IssueKind == kind);

    [Fact]
    public void Snapshots_ReportCountedIssues_AndClearAndLimitTakeEffect()
    {
        // The press at 1100 comes 20 ms after the release at 1080, so it is a false double click.
        // The wheel tick at 1012 reverses 12 ms after the tick at 1000.
        using var rig = new FilterRig();
        rig.Down(1000);
        rig.Up(1080);
        rig.Down(1100);
        rig.Up(1130);
        rig.Wheel(1000, 120);
        rig.Wheel(1012, -120);
        var diagnostics = rig.Diagnostics;

        // Tiles come in the order Left, Right, Middle, Wheel. Right got no input, so it reports
        // NoData.
        var tiles = diagnostics.GetOverviewSnapshot().Tiles;
        Assert.Equal([DiagnosticsTarget.Left, DiagnosticsTarget.Right, DiagnosticsTarget.Middle, DiagnosticsTarget.Wheel], tiles.Select(t => t.Target));
        Assert.True(tiles[0].HasEnoughData);
        Assert.Equal(FalseDoubleClick, tiles[0].PrimaryIssueKind);
        // One error in two left samples gives 50%. The wheel also reaches 50%, from the reverse
        // tick.
        Assert.Equal(50d, tiles[0].ErrorPercent);
        Assert.Equal(DiagnosticsSeverity.Critical, tiles[0].Severity);
        Assert.Equal(2, tiles[0].AnalysisSampleCount);
        Assert.Equal(50, tiles[0].ErrorLimitMilliseconds);
        Assert.False(tiles[1].HasEnoughData);
        Assert.Equal(DiagnosticsSeverity.NoData, tiles[1].Severity);
        Assert.Equal(50d, tiles[3].ErrorPercent);

        var detail = diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left);
        var bounce = Issue(detail, FalseDoubleClick);
        // The one error sits at the 20 ms interval, and the recommended range ends one ms above
        // it.
        Assert.Equal((2, 1), (bounce.SampleCount, bounce.ErrorCount));
        Assert.Equal([20], bounce.DominantIntervals);
        Assert.True(detail.Recommendation.CanApply);
        Assert.Equal((0, 21), (detail.Recommendation.DoubleClickRangeStartMilliseconds, detail.Recommendation.DoubleClickRangeEndMilliseconds));

        // A limit of 10 ms lies below the 20 ms gap, so the bounce no longer counts. The error
        // count drops to 0, the target rates Excellent and gets a resolution time.
        diagnostics.SetIssueCollectionLimit(DiagnosticsTarget.Left, FalseDoubleClick, 10);
        detail = diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left);
        Assert.Equal((10, 0), (Issue(detail, FalseDoubleClick).CollectionLimitMilliseconds, Issue(detail, FalseDoubleClick).ErrorCount));
        Assert.Equal(DiagnosticsSeverity.Excellent, detail.Severity);
        Assert.NotNull(detail.ResolvedOn);
        // A limit of 0 is stored as 1.
        diagnostics.SetIssueCollectionLimit(DiagnosticsTarget.Left, FalseDoubleClick, 0);
        Assert.Equal(1, Issue(diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left), FalseDoubleClick).CollectionLimitMilliseconds);

        // The cleared issue was the only left issue with enough data. The wheel keeps its data
        // until its own target is cleared.
        diagnostics.ClearIssue(DiagnosticsTarget.Left, FalseDoubleClick);
        tiles = diagnostics.GetOverviewSnapshot().Tiles;
        Assert.False(tiles[0].HasEnoughData);
        Assert.True(tiles[3].HasEnoughData);
        diagnostics.ClearTarget(DiagnosticsTarget.Wheel);
        Assert.False(diagnostics.GetOverviewSnapshot().Tiles[3].HasEnoughData);
    }

    [Theory]
    [InlineData(1250, 1)]
    [InlineData(1251, 0)]
    public void RestoredBounce_CountsAsFalseDoubleClickOnlyUpToPressRestoreThreshold(long releaseAt, int expectedErrors)
    {
        using var rig = new FilterRig();
        // The bounce at 1100 is restored at 1250, 150 ms later. A release at that same ms still
        // counts as an error, one ms later it does not, and both cases keep two samples.
        rig.Down(1000);
        rig.Up(1080);
        rig.Down(1100);
        rig.Engine.ProcessDeferredPress(MouseButton.Left, 1250);
        rig.Up(releaseAt);

        var bounce = Issue(rig.Diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left, true), FalseDoubleClick);
        Assert.Equal(expectedErrors, bounce.ErrorCount);
        Assert.Equal(2, bounce.SampleCount);
    }

    [Fact]
    public void SwallowedDragGap_IsCountedAsHoldDrop_WithReleaseTimeoutRecommendation()
    {
        using var rig = new FilterRig();
        // The move at 1400 starts drag protection. The re-press at 1520 comes 20 ms after the held
        // release at 1500 and is swallowed, and the deferred release at 1850 ends the hold.
        rig.Down(1000);
        rig.Move(1400, 10, 0);
        rig.Up(1500);
        rig.Down(1520);
        rig.Up(1800);
        rig.Engine.ProcessDeferredRelease(MouseButton.Left, 1850);

        var detail = rig.Diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left, true);
        var hold = Issue(detail, HoldDrop);
        // The hold issue alone has one error in one sample, yet the primary percent is asserted as
        // 50. The release timeout recommended is 21, one above the 20 ms gap.
        Assert.Equal((1, 1), (hold.SampleCount, hold.ErrorCount));
        Assert.Equal([20], hold.DominantIntervals);
        Assert.Equal(1, Issue(detail, FalseDoubleClick).SampleCount);
        Assert.Equal(HoldDrop, detail.PrimaryIssueKind);
        Assert.Equal(50d, detail.PrimaryErrorPercent);
        Assert.True(detail.Recommendation.CanApply);
        Assert.Equal(21, detail.Recommendation.DragReleaseTimeoutMilliseconds);
    }

    [Fact]
    public void StoredLimits_AreClampedOnLoad_AndChangedLimitsAreSaved()
    {
        var store = new FakeDiagnosticsStore();
        // The stored limit of 900 is clamped to 500 on load. HoldDrop, which has no stored value,
        // gets 50.
        store.State.Targets.Add(new DiagnosticsTargetState
        {
            Target = DiagnosticsTarget.Left,
            IssueCollectionLimits = new Dictionary<DiagnosticsIssueKind, int> { [FalseDoubleClick] = 900 }
        });
        var diagnostics = new DiagnosticsService(new SettingsService(new SettingsValidator()), new InputTimingOptions(), store);

        var detail = diagnostics.GetDetailSnapshot(DiagnosticsTarget.Left, true);
        Assert.Equal(500, Issue(detail, FalseDoubleClick).CollectionLimitMilliseconds);
        Assert.Equal(50, Issue(detail, HoldDrop).CollectionLimitMilliseconds);

        // Changing a limit saves through the store straight away.
        diagnostics.SetIssueCollectionLimit(DiagnosticsTarget.Left, HoldDrop, 30);
        Assert.Equal(30, store.Saved!.Targets.Single(t => t.Target == DiagnosticsTarget.Left).IssueCollectionLimits[HoldDrop]);
    }

    [Fact]
    public void ClearDuringABackgroundSave_IsNotOverwrittenByTheOlderSnapshot()
    {
        // The gate holds the first save, which RegisterEvent starts in the background, until the
        // clear has been started.
        var gate = new ManualResetEventSlim();
        var store = new FakeDiagnosticsStore { FirstSaveGate = gate };
        var diagnostics = new DiagnosticsService(new SettingsService(new SettingsValidator()), new InputTimingOptions(), store);
        diagnostics.RegisterEvent(
            FilterDecision.Allow(new MouseInputEvent(1000, MouseAction.Down, MouseButton.Left, 0, 0), FilterDecisionKind.Allowed),
            DateTimeOffset.UtcNow);
        // The clear must start only once the older save is under way and blocked.
        Assert.True(store.SaveStarted.Wait(TimeSpan.FromSeconds(10)));

        // The clear saves on its own thread while the background save of the older state waits.
        var clear = new Thread(() => diagnostics.ClearTarget(DiagnosticsTarget.Left));
        clear.Start();
        // This gives the clear up to 200 ms to run or block before the gate opens. The test then
        // waits for both saves and expects the cleared state to be the one saved last.
        clear.Join(200);
        gate.Set();
        clear.Join();
        Assert.True(SpinWait.SpinUntil(() => store.SaveCount == 2, TimeSpan.FromSeconds(10)));

        Assert.Empty(store.Saved!.Targets.Single(t => t.Target == DiagnosticsTarget.Left).DailyAggregates);
    }

    /// <summary>
    /// Load hands back State, so a test can preset what the service reads. Save keeps the last
    /// state and counts calls.
    /// </summary>
    private sealed class FakeDiagnosticsStore : IDiagnosticsStore
    {
        private int _calls;

        public DiagnosticsPersistentState State { get; } = new();

        public DiagnosticsPersistentState? Saved { get; private set; }

        public ManualResetEventSlim? FirstSaveGate { get; init; }

        public ManualResetEventSlim SaveStarted { get; } = new();

        public int SaveCount { get; private set; }

        public DiagnosticsPersistentState Load() => State;

        public bool Save(DiagnosticsPersistentState state)
        {
            // With a gate, the first save (the background one) holds until the test opens it.
            SaveStarted.Set();
            // Saves can come from two threads, so the call that is held is picked with an atomic
            // counter.
            if (Interlocked.Increment(ref _calls) == 1)
            {
                FirstSaveGate?.Wait();
            }

            Saved = state;
            SaveCount++;
            return true;
        }
    }
}
