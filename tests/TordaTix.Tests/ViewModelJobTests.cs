/*
 * End-to-end tests of the main window's jobs, run headless so MainWindowViewModel has Avalonia's
 * dispatcher. Each test wires the real services through Joined, opens a view model over them, and
 * drives it through its commands and input properties. The results are checked in two ways. A
 * fresh SettingsService reads back what was written to disk, and ClickFilterEngine decisions show
 * that the engine follows the applied settings. XDG_CONFIG_HOME points at a new temporary folder
 * for the length of each test. Dispose stops every opened view model before it restores the
 * variable and deletes the folder.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Analytics;
using TordaTix.Core.Calibration;
using TordaTix.Core.Diagnostics;
using TordaTix.Core.Drag;
using TordaTix.Core.Filtering;
using TordaTix.Core.Licensing;
using TordaTix.Core.Logging;
using TordaTix.Core.Settings;
using TordaTix.Platform.Windows.Settings;
using TordaTix.Stubs;
using TordaTix.UI.Controls;
using TordaTix.UI.Localization;
using TordaTix.UI.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TordaTix.Tests.HeadlessTestApplication))]

namespace TordaTix.Tests;

/// <summary>
/// The view model needs Avalonia's dispatcher (its refresh timer), so these tests run headless.
/// </summary>
public static class HeadlessTestApplication
{
    /// <summary>
    /// The AvaloniaTestApplication attribute names this class, and its method starts a bare
    /// Application on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// One test per job of the window, through MainWindowViewModel over the real services joined as
/// App joins them, with the settings file in a fresh folder (ApplicationData is XDG_CONFIG_HOME).
/// </summary>
public sealed class ViewModelJobTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put back whatever the variable held before the test.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("tordatix-vm-").FullName;
    /// <summary>
    /// Every view model opened through Open, so Dispose can stop their refresh timers before the
    /// folder disappears.
    /// </summary>
    private readonly List<MainWindowViewModel> _viewModels = [];

    public ViewModelJobTests()
    {
        // This must run before any store is built in the test, so that every settings and license
        // file resolves under the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
    }

    public void Dispose()
    {
        // View models are disposed first, so no timer touches the services while the folder is
        // being deleted.
        _viewModels.ForEach(viewModel => viewModel.Dispose());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_root, true);
    }

    [AvaloniaFact]
    public void AppliedDoubleClickRangeIsSavedAndUsedByTheEngine()
    {
        var joined = new Joined();
        var viewModel = Open(joined);

        // The range is typed as text, the same way the window's input box passes it, and is
        // committed only by Apply.
        viewModel.SelectedDoubleClickRangeInputText = "0-80";
        viewModel.ApplySettingsCommand.Execute(null);

        Assert.Equal(80, SavedSettings().LeftButton.RangeEndMilliseconds);
        // The first click gives the engine a release to measure the next press against.
        joined.Send(1000, MouseAction.Down, MouseButton.Left);
        joined.Send(1050, MouseAction.Up, MouseButton.Left);
        // 70 ms after the release: a real double click under the default 0-50, held back now.
        Assert.Equal(FilterDecisionKind.SuppressedAsFalseDoubleClick, joined.Send(1120, MouseAction.Down, MouseButton.Left).Kind);
    }

    [AvaloniaFact]
    public void SlidersDrawWhileTheirMinimumIsAboveTheirMaximum()
    {
        // A DrawingGroup context lets Render run without a window; the test passes as long as
        // neither inverted slider throws.
        using var context = new DrawingGroup().Open();
        new ValueSlider { Minimum = 500, Maximum = 50, Value = 150 }.Render(context);
        new RangeSlider { Minimum = 100, Maximum = 0, StartValue = 0, EndValue = 50 }.Render(context);
    }

    [AvaloniaFact]
    public void ResetPutsTheSelectedButtonBackToItsDefaults()
    {
        var viewModel = Open(new Joined());
        // Selecting the Right tab first makes the following edits and the reset apply to the right
        // button.
        viewModel.SelectRightButtonCommand.Execute(null);
        viewModel.SelectedDragReleaseTimeoutInputText = "120";
        viewModel.SetDoubleClickDisabledModeCommand.Execute(null);
        viewModel.ApplySettingsCommand.Execute(null);
        Assert.False(SavedSettings().RightButton.IsEnabled);
        Assert.Equal(120, SavedSettings().RightButton.DragReleaseTimeoutMilliseconds);

        // Reset saves at once, since the checks read the file with no Apply, and it refills the
        // inputs with the defaults, such as the 50 ms release timeout.
        viewModel.ResetSelectedButtonCommand.Execute(null);

        Assert.Equal(new ButtonFilterSettings(), SavedSettings().RightButton);
        Assert.True(viewModel.SelectedDoubleClickFixEnabled);
        Assert.Equal("50", viewModel.SelectedDragReleaseTimeoutInputText);
    }

    [AvaloniaFact]
    public void AppliedWheelFiltersAreSavedAndUsedByTheEngine()
    {
        var joined = new Joined();
        var viewModel = Open(joined);
        // The wheel tab swaps the editable inputs to the wheel filters.
        viewModel.SelectWheelButtonCommand.Execute(null);

        viewModel.SelectedWheelReverseRangeInputText = "0-40";
        viewModel.SetWheelExtraTickDisabledModeCommand.Execute(null);
        viewModel.ApplySettingsCommand.Execute(null);

        var wheel = SavedSettings().Wheel;
        Assert.False(wheel.IsExtraTickFilterEnabled);
        Assert.Equal(40, wheel.ReverseScrollRangeEndMilliseconds);
        // The first tick sets the time base. With the extra-tick filter off, a same-direction tick
        // 5 ms later passes, while a reversed tick 30 ms after the first falls inside the new 0-40
        // range and is suppressed.
        joined.Send(1000, MouseAction.Wheel, delta: 120);
        Assert.Equal(FilterDecisionKind.Allowed, joined.Send(1005, MouseAction.Wheel, delta: 120).Kind);
        Assert.Equal(FilterDecisionKind.SuppressedAsReverseWheelTick, joined.Send(1030, MouseAction.Wheel, delta: -120).Kind);
    }

    [AvaloniaFact]
    public void ChoosingALanguageRetextsTheLabelsAndIsSaved()
    {
        var viewModel = Open(new Joined());
        var changed = new List<string?>();
        // Property names are recorded so the test can check that the labels were announced as
        // changed.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewModel.SelectedLanguage = viewModel.Languages.Single(language => language.Code == "en-US");

        // Either a blanket notification, with a null or empty name, or one for HeaderTitle itself
        // counts.
        Assert.Contains(changed, name => string.IsNullOrEmpty(name) || name == nameof(viewModel.HeaderTitle));
        Assert.Equal(UiTextCatalog.Get("en-US", "HeaderTitle"), viewModel.HeaderTitle);
        Assert.Equal(UiTextCatalog.Get("en-US", "LeftButtonShort"), viewModel.LeftButtonTabLabel);
        Assert.Equal("en-US", SavedPreferences().Language);
    }

    [AvaloniaFact]
    public void ThemePanelPlacementAndVisibleButtonsPersist()
    {
        var viewModel = Open(new Joined());

        // Each of these commands saves the preferences by itself, without Apply.
        viewModel.SelectLightThemeCommand.Execute(null);
        viewModel.PlaceInformationPanelBottomCommand.Execute(null);
        viewModel.HideInformationPanelCommand.Execute(null);
        // Toggling the middle button hides it from the main view.
        viewModel.ToggleMainButtonVisibilityCommand.Execute(MouseButton.Middle);

        var saved = SavedPreferences();
        Assert.False(saved.UseDarkTheme);
        // Hiding wins over the bottom placement chosen just before it.
        Assert.Equal("Hidden", saved.InformationPanelPlacement);
        Assert.False(saved.ShowMiddleButton);

        // Restoring brings the panel back where it was last shown, and a new start reads it all.
        viewModel.RestoreInformationPanelCommand.Execute(null);
        var reopened = Open(new Joined());
        Assert.True(reopened.IsLightThemeSelected);
        Assert.True(reopened.IsInformationPanelBottom);
        Assert.False(reopened.IsMiddleButtonVisible);
        Assert.True(reopened.IsLeftButtonVisible);
    }

    [AvaloniaFact]
    public void LogsFillFromTheEngineAndClearPerTab()
    {
        var joined = new Joined();
        // The events go in before the view model opens, so its lists must fill from what the
        // services already hold.
        joined.SendBounceAndExtraWheelTick();
        var viewModel = Open(joined);

        // Two presses and two releases make 4 button entries, and the two ticks make 2 wheel
        // entries.
        Assert.Equal(4, viewModel.ButtonEntries.Count);
        Assert.Equal(2, viewModel.WheelEntries.Count);
        // The dropped press and release, and the extra tick, are the repairs.
        Assert.Equal(3, viewModel.RepairEntries.Count);
        Assert.All(viewModel.RepairEntries, entry => Assert.True(entry.IsHighlighted));

        // Resetting the button tab clears the button log in both the view model and
        // ClickLogService; the repair and wheel lists stay.
        viewModel.SelectButtonLogTabCommand.Execute(null);
        viewModel.ResetSelectedLogTabCommand.Execute(null);

        Assert.Empty(viewModel.ButtonEntries);
        Assert.Empty(joined.Log.GetButtonSnapshot());
        Assert.True(viewModel.IsButtonLogEmpty);
        Assert.Equal(3, viewModel.RepairEntries.Count);
        Assert.Equal(2, viewModel.WheelEntries.Count);
    }

    [AvaloniaFact]
    public void AnalyticsShowTheEngineCountsAndReset()
    {
        var joined = new Joined();
        joined.SendBounceAndExtraWheelTick();
        var viewModel = Open(joined);

        // Both presses count as clicks, and the bounce is the one filtered click.
        Assert.Equal(2, viewModel.TotalClicksCount);
        Assert.Equal(1, viewModel.FilteredClicksCount);
        Assert.Equal(1, viewModel.SuppressedExtraWheelTicksCount);
        Assert.True(viewModel.CanResetAnalyticsMetrics);

        // The reset clears the counters in the view model and in the analytics service, which
        // leaves nothing to reset.
        viewModel.ResetAnalyticsMetricsCommand.Execute(null);

        Assert.Equal(0, viewModel.TotalClicksCount);
        Assert.Equal(0, viewModel.SuppressedExtraWheelTicksCount);
        Assert.Equal(0, joined.Analytics.GetSnapshot().FilteredFalseDoubleClickCount);
        Assert.False(viewModel.CanResetAnalyticsMetrics);
    }

    [AvaloniaFact]
    public void DiagnosticsTilesFillAndTheDetailIsLockedWithoutPro()
    {
        var joined = new Joined();
        joined.SendBounceAndExtraWheelTick();
        var viewModel = Open(joined);

        viewModel.SelectDiagnosticsTabCommand.Execute(null);

        // Each of the 4 targets gets a tile.
        Assert.Equal(4, viewModel.DiagnosticsTiles.Count);
        var tile = joined.Diagnostics.GetOverviewSnapshot().Tiles.Single(item => item.Target == DiagnosticsTarget.Left);
        Assert.True(tile.AnalysisSampleCount > 0);
        // The tile text is the language's format filled with the service's sample count in the UI
        // culture, so the test builds the same string independently.
        Assert.Equal(
            string.Format(viewModel.UiCulture, UiTextCatalog.Get(viewModel.SelectedLanguageCode, "DiagnosticsTileAnalysisPressesFormat"), tile.AnalysisSampleCount),
            viewModel.DiagnosticsTiles.Single(item => item.Target == DiagnosticsTarget.Left).AnalysisText);

        // Without Pro, opening a tile's detail opens the upgrade overlay instead, with no target
        // selected and no issues listed.
        viewModel.OpenDiagnosticsTargetCommand.Execute(DiagnosticsTarget.Left);

        Assert.True(viewModel.IsUpgradeOverlayOpen);
        Assert.Null(viewModel.SelectedDiagnosticsTarget);
        Assert.False(viewModel.IsDiagnosticsDetailVisible);
        Assert.Empty(viewModel.DiagnosticsIssues);
    }

    [AvaloniaFact]
    public void ChoosingAnAutomaticModeOpensTheUpgradePanel()
    {
        var viewModel = Open(new Joined());

        // Choosing the automatic mode and applying opens the upgrade overlay, and the automatic
        // mode is neither shown as selected nor saved.
        viewModel.SetDoubleClickAutoModeCommand.Execute(null);
        viewModel.ApplySettingsCommand.Execute(null);

        Assert.True(viewModel.IsUpgradeOverlayOpen);
        Assert.False(viewModel.IsSelectedButtonAutomatic);
        Assert.False(SavedSettings().LeftButton.IsAutomaticMode);
    }

    [AvaloniaFact]
    public async Task ALicenceKeyIsRefusedAndProStaysOff()
    {
        var viewModel = Open(new Joined());
        // The stub client's refusal is fetched directly, so the status message can be compared
        // with it word for word.
        var refusal = await new RefusingLicenseActivationClient().ActivateAsync(new LicenseActivationRequest("key", "hash", "name", "en-US"));

        // CreateViewModel gives the view model the same refusing client, so this activation is
        // refused too.
        viewModel.LicenseKeyInput = "TTX-0000-1111-2222";
        await viewModel.ActivateLicenseCommand.ExecuteAsync(null);

        Assert.Equal(refusal.Message, viewModel.LicenseStatusMessage);
        Assert.False(viewModel.IsProVersionEnabled);
        Assert.False(viewModel.HasAutoCalibrationAccess);
        Assert.True(viewModel.IsLicenseActivationFormVisible);
    }

    [AvaloniaFact]
    public void TheOneProfileIsRenamedWhileAddingIsLocked()
    {
        var joined = new Joined();
        var viewModel = Open(joined);
        // The profile list ends with an add row, which is locked while Pro is off.
        var addRow = viewModel.ProfileOptions.Single(option => option.IsAddAction);
        Assert.True(addRow.IsAddLockedRow);

        // Picking the locked row opens the upgrade overlay and creates no profile.
        viewModel.SelectProfileCommand.Execute(addRow);
        Assert.True(viewModel.IsUpgradeOverlayOpen);
        Assert.Single(joined.Settings.GetProfiles());

        // Rename puts the selected row into editing; the draft name takes effect only when
        // SaveProfile runs on that row.
        viewModel.RenameProfileCommand.Execute(viewModel.ProfileOptions.Single(option => option.IsSelected));
        var editing = viewModel.ProfileOptions.Single(option => option.IsEditing);
        editing.DraftName = "Office";
        viewModel.SaveProfileCommand.Execute(editing);

        Assert.Equal("Office", new SettingsService(new SettingsValidator(), new JsonSettingsStore()).GetActiveProfile().Name);
        Assert.Equal("Office", viewModel.ProfileOptions.Single(option => option.IsSelected).Label);
    }

    [AvaloniaFact]
    public async Task AnImportedSettingsFileIsApplied()
    {
        var joined = new Joined();
        var viewModel = Open(joined);
        // The import file sits under the test folder, so Dispose removes it with everything else.
        var path = Path.Combine(_root, "import.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new AppSettings { LeftButton = new ButtonFilterSettings { RangeEndMilliseconds = 70 } }));
        // The file picker answers with that file.
        var file = Stand.For<IStorageFile>((name, _) => name switch
        {
            "get_Name" => "import.json",
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(path)),
            _ => null
        });
        // DispatchProxy reports property getters by their method names, such as get_CanOpen; every
        // other member answers null.
        var provider = Stand.For<IStorageProvider>((name, _) => name switch
        {
            "get_CanOpen" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([file]),
            _ => null
        });
        // A headless window has no storage of its own; Avalonia's locator, whose registration is
        // not public, takes a factory for it.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        // The locator's Bind<IStorageProviderFactory>() and ToConstant(...) are reached by
        // reflection, and they register a factory that returns the stub provider for any window.
        var registration = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        registration.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory))
            .Invoke(registration, [Stand.For<IStorageProviderFactory>((_, _) => provider)]);

        // The command is handed a window and asks it for storage, which the factory registered
        // above supplies.
        await viewModel.ImportSettingsCommand.ExecuteAsync(new Window());

        Assert.Equal(70, SavedSettings().LeftButton.RangeEndMilliseconds);
        Assert.Equal(70, joined.Settings.GetCurrent().LeftButton.RangeEndMilliseconds);
        // The import is saved, loaded into the live SettingsService, and shown again in the range
        // input.
        Assert.Equal("0-70", viewModel.SelectedDoubleClickRangeInputText);
    }

    private MainWindowViewModel Open(Joined joined)
    {
        var viewModel = joined.CreateViewModel();
        _viewModels.Add(viewModel);
        return viewModel;
    }

    /// <summary>
    /// A fresh service reads the file on disk, not the view model's in-memory settings.
    /// </summary>
    private static AppSettings SavedSettings() => new SettingsService(new SettingsValidator(), new JsonSettingsStore()).GetCurrent();

    private static AppPreferences SavedPreferences() => new SettingsService(new SettingsValidator(), new JsonSettingsStore()).GetPreferences();

    /// <summary>
    /// The services as App joins them (the diagnostics store left out, so nothing saves in the
    /// background while a test folder is removed).
    /// </summary>
    private sealed class Joined
    {
        /// <summary>
        /// One timing-options instance is shared by the validator, diagnostics and the view model,
        /// as App does.
        /// </summary>
        private readonly InputTimingOptions _timingOptions = new();
        private readonly CalibrationSessionService _calibration;

        public Joined()
        {
            // One SettingsService feeds every service, so a change applied through the view model
            // reaches the engine at once.
            Settings = new SettingsService(new SettingsValidator(_timingOptions), new JsonSettingsStore());
            Diagnostics = new DiagnosticsService(Settings, _timingOptions);
            Log = new ClickLogService(Settings);
            Analytics = new ClickAnalyticsService(Settings);
            _calibration = new CalibrationSessionService(Settings, new ThresholdRecommendationService());
            // The engine records each decision in the log, analytics, calibration and diagnostics,
            // which is where the tests read them from.
            Engine = new ClickFilterEngine(Settings, new ButtonStateTracker(), new DragProtectionService(), Log, Analytics, _calibration, Diagnostics);
        }

        public SettingsService Settings { get; }

        public DiagnosticsService Diagnostics { get; }

        public ClickLogService Log { get; }

        public ClickAnalyticsService Analytics { get; }

        public ClickFilterEngine Engine { get; }

        /// <summary>
        /// Each call builds its own fingerprint and license service. Everything else is shared, so
        /// view models from one Joined see the same data.
        /// </summary>
        public MainWindowViewModel CreateViewModel()
        {
            var fingerprint = new DeviceFingerprintService();
            var licence = new LicenseStateService(new JsonLicenseTokenStore(), new JsonLicenseRuntimeStateStore(), fingerprint, string.Empty);
            return new MainWindowViewModel(new RecordedMouseHookService(Engine), new FileStartupService(), Settings, Settings, Log, Analytics,
                _calibration, Diagnostics, new RefusingLicenseActivationClient(), licence, fingerprint, _timingOptions);
        }

        /// <summary>
        /// Events are sent at position 0,0; the engine's decision is returned so tests can check
        /// its kind.
        /// </summary>
        public FilterDecision Send(long milliseconds, MouseAction action, MouseButton button = MouseButton.None, int delta = 0) =>
            Engine.ProcessEvent(new MouseInputEvent(milliseconds, action, button, 0, 0, delta));

        /// <summary>
        /// A click, a bounce 20 ms after its release let go before its press is restored, and an
        /// extra wheel tick 5 ms after a tick.
        /// </summary>
        public void SendBounceAndExtraWheelTick()
        {
            // A click from 1000 to 1080, then a press 20 ms after that release and a release at
            // 1110, then wheel ticks at 2000 and 2005.
            Send(1000, MouseAction.Down, MouseButton.Left);
            Send(1080, MouseAction.Up, MouseButton.Left);
            Send(1100, MouseAction.Down, MouseButton.Left);
            Send(1110, MouseAction.Up, MouseButton.Left);
            Send(2000, MouseAction.Wheel, delta: 120);
            Send(2005, MouseAction.Wheel, delta: 120);
        }
    }
}

/// <summary>
/// Answers an interface's calls by member name, for the storage the import asks the window for.
/// </summary>
public class Stand : DispatchProxy
{
    /// <summary>
    /// Answers null until For sets the real answer.
    /// </summary>
    private Func<string, object?[]?, object?> _answer = (_, _) => null;

    /// <summary>
    /// Create&lt;T, Stand&gt; builds a proxy that implements T and derives from Stand, which is why
    /// the cast to Stand reaches its field.
    /// </summary>
    public static T For<T>(Func<string, object?[]?, object?> answer)
        where T : class
    {
        var proxy = Create<T, Stand>();
        ((Stand)(object)proxy)._answer = answer;
        return proxy;
    }

    /// <summary>
    /// Each call is answered by its method name and arguments alone.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _answer(targetMethod!.Name, args);
}
