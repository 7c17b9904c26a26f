/*
 * Checks that the JSON stores keep their data under the application-data folder, and that a new
 * diagnostics service reads back what an earlier one saved. The constructor points XDG_CONFIG_HOME
 * at a new temporary folder, and Dispose puts the old value back and deletes that folder, so each
 * test starts with nothing stored. One test feeds a click filter engine a bounce and a reverse
 * wheel tick, then compares the first service's snapshots with those of a new one. The other test
 * drives the load, save and delete results through missing, corrupt and unwritable files.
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

namespace TordaTix.Tests;

/// <summary>
/// Each test gets a fresh application-data folder: on Linux ApplicationData is XDG_CONFIG_HOME.
/// </summary>
public sealed class PlatformStoreTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the value from before the
    /// redirect; if it was unset, null unsets it again on Dispose.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tordatix-platform-").FullName;

    public PlatformStoreTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        // The delete is recursive because the failure test leaves folders where the files would
        // be.
        Directory.Delete(_root, true);
    }

    [Fact]
    public void DiagnosticsCollectedInOneRunAreThereAfterRestart()
    {
        SettingsService settings = CreateSettings();
        DiagnosticsService first = new(settings, new InputTimingOptions(), new JsonDiagnosticsStore());
        ClickFilterEngine engine = CreateEngine(settings, first);

        // The first event starts the service's background save; it is let finish so that it
        // cannot land after the save on Dispose.
        engine.ProcessEvent(new MouseInputEvent(1000, MouseAction.Down, MouseButton.Left, 100, 100));
        // This is read after the redirect, so it resolves inside the temporary folder.
        string file = Path.Combine(JsonSettingsStore.GetDataDirectory(), "diagnostics.json");
        // SpinUntil only returns false after ten seconds and does not fail the test; the short
        // sleep gives the write time to finish once the file exists.
        SpinWait.SpinUntil(() => File.Exists(file), TimeSpan.FromSeconds(10));
        Thread.Sleep(200);

        // The release comes 80 ms after the press at 1000.
        engine.ProcessEvent(new MouseInputEvent(1080, MouseAction.Up, MouseButton.Left, 100, 100));
        // A bounce 20 ms after the release, let go before the press is restored.
        engine.ProcessEvent(new MouseInputEvent(1100, MouseAction.Down, MouseButton.Left, 100, 100));
        engine.ProcessEvent(new MouseInputEvent(1110, MouseAction.Up, MouseButton.Left, 100, 100));
        // A reverse wheel tick 10 ms after a tick.
        engine.ProcessEvent(new MouseInputEvent(2000, MouseAction.Wheel, MouseButton.None, 100, 100, 120));
        engine.ProcessEvent(new MouseInputEvent(2010, MouseAction.Wheel, MouseButton.None, 100, 100, -120));
        // The second service is built only after this, so it loads the file that Dispose
        // completed.
        first.Dispose();

        // New settings and a new store read the same redirected folder, so nothing is carried over
        // in memory.
        DiagnosticsService second = new(CreateSettings(), new InputTimingOptions(), new JsonDiagnosticsStore());

        foreach (DiagnosticsTarget target in new[] { DiagnosticsTarget.Left, DiagnosticsTarget.Wheel })
        {
            // The first service can still give snapshots after Dispose, and these serve as the
            // expected values.
            var before = Counts(first.GetDetailSnapshot(target, true));
            var after = Counts(second.GetDetailSnapshot(target, true));
            Assert.Equal(before, after);
            // The one error is the bounce for Left and the reverse tick for Wheel.
            Assert.Contains(after, issue => issue.ErrorCount == 1);
        }

        // Per target, the sample counts and error percentages must also survive the restart.
        Assert.Equal(
            first.GetOverviewSnapshot(true).Tiles.Select(tile => (tile.Target, tile.AnalysisSampleCount, tile.ErrorPercent)),
            second.GetOverviewSnapshot(true).Tiles.Select(tile => (tile.Target, tile.AnalysisSampleCount, tile.ErrorPercent)));
    }

    [Fact]
    public void StoresReportFailuresInsteadOfThrowing()
    {
        JsonDiagnosticsStore diagnosticsStore = new();
        JsonLicenseTokenStore tokenStore = new();
        JsonLicenseRuntimeStateStore runtimeStore = new();
        string directory = JsonSettingsStore.GetDataDirectory();

        // Nothing stored yet: nothing loads, and deleting nothing succeeds.
        Assert.Empty(diagnosticsStore.Load().Targets);
        Assert.Null(tokenStore.Load());
        Assert.Null(runtimeStore.Load());
        // Deleting a file that was never written still reports success.
        Assert.True(tokenStore.Delete());
        Assert.True(runtimeStore.Delete());

        // Stored values come back, and a deleted token is gone.
        LicenseRuntimeState state = new("fingerprint", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        Assert.True(tokenStore.Save("token"));
        Assert.True(runtimeStore.Save(state));
        Assert.Equal("token", tokenStore.Load());
        Assert.Equal(state, runtimeStore.Load());
        Assert.True(tokenStore.Delete());
        Assert.Null(tokenStore.Load());

        // Corrupt files load as nothing stored.
        File.WriteAllText(Path.Combine(directory, "diagnostics.json"), "{ not json");
        File.WriteAllText(Path.Combine(directory, "license-runtime.json"), "[1, 2");
        Assert.Empty(diagnosticsStore.Load().Targets);
        Assert.Null(runtimeStore.Load());

        // A folder where the file belongs makes saving fail.
        foreach (string name in new[] { "diagnostics.json", "license.token", "license-runtime.json" })
        {
            // File.Delete does nothing if the file is missing, so leftover files from earlier
            // steps do not matter.
            File.Delete(Path.Combine(directory, name));
            Directory.CreateDirectory(Path.Combine(directory, name));
        }

        Assert.False(diagnosticsStore.Save(new DiagnosticsPersistentState()));
        Assert.False(tokenStore.Save("token"));
        Assert.False(runtimeStore.Save(state));
        // A folder at the token path loads as no token rather than throwing.
        Assert.Null(tokenStore.Load());
    }

    private static SettingsService CreateSettings() =>
        new(new SettingsValidator(new InputTimingOptions()), new JsonSettingsStore());

    /// <summary>
    /// Joins the filter as the program does, over the settings the diagnostics service reads.
    /// </summary>
    private static ClickFilterEngine CreateEngine(SettingsService settings, DiagnosticsService diagnostics)
    {
        return new ClickFilterEngine(
            settings,
            new ButtonStateTracker(),
            new DragProtectionService(),
            new ClickLogService(settings),
            new ClickAnalyticsService(settings),
            new CalibrationSessionService(settings, new ThresholdRecommendationService()),
            diagnostics);
    }

    /// <summary>
    /// The issues become a list of tuples so that Assert.Equal compares them by value and in order.
    /// </summary>
    private static List<(DiagnosticsIssueKind Kind, int SampleCount, int ErrorCount)> Counts(DiagnosticsDetailSnapshot detail) =>
        detail.Issues.Select(issue => (issue.IssueKind, issue.SampleCount, issue.ErrorCount)).ToList();
}
