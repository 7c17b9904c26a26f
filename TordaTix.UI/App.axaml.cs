/*
 * Composition root of the Avalonia desktop app. Once the framework is ready, it builds each
 * service by hand, shares a single SettingsService among all of them, wraps the filter engine in
 * the recorded mouse hook and starts it, then disposes everything when the app exits. This wiring
 * happens only under the classic desktop lifetime; under any other lifetime nothing is built and
 * only the base method runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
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
using TordaTix.UI.Localization;
using TordaTix.UI.Services;
using TordaTix.UI.ViewModels;
using TordaTix.UI.Views;

namespace TordaTix.UI;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML declared for App, which must happen before any window is created.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Joins the services as their constructors ask, on the UI thread, because the view model
    /// starts a DispatcherTimer and sets the application's theme.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var timingOptions = new InputTimingOptions();
            // Passes the detected UI language as the initial preferences instead of the record's
            // ru-RU default.
            var settingsService = new SettingsService(
                new SettingsValidator(timingOptions),
                new JsonSettingsStore(),
                initialPreferences: new AppPreferences { Language = UiLanguageCatalog.DetectInitialLanguageCode() });
            var diagnosticsService = new DiagnosticsService(settingsService, timingOptions, new JsonDiagnosticsStore());
            var clickLogService = new ClickLogService(settingsService);
            var clickAnalyticsService = new ClickAnalyticsService(settingsService);
            var calibrationSessionService = new CalibrationSessionService(settingsService, new ThresholdRecommendationService());
            // The engine gets the same log, analytics, calibration and diagnostics instances that
            // the view model gets later, so what the engine records is what the window shows.
            var filterEngine = new ClickFilterEngine(
                settingsService,
                new ButtonStateTracker(),
                new DragProtectionService(),
                clickLogService,
                clickAnalyticsService,
                calibrationSessionService,
                diagnosticsService);
            var mouseHookService = new RecordedMouseHookService(filterEngine);
            var deviceFingerprintService = new DeviceFingerprintService();
            // No public key ships with these sources and none is supplied, so no token verifies.
            var licenseStateService = new LicenseStateService(
                new JsonLicenseTokenStore(),
                new JsonLicenseRuntimeStateStore(),
                deviceFingerprintService,
                string.Empty);

            // settingsService appears twice because the same object fills two constructor
            // parameters.
            var viewModel = new MainWindowViewModel(
                mouseHookService,
                new FileStartupService(),
                settingsService,
                settingsService,
                clickLogService,
                clickAnalyticsService,
                calibrationSessionService,
                diagnosticsService,
                new RefusingLicenseActivationClient(),
                licenseStateService,
                deviceFingerprintService,
                timingOptions);
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;

            var trayService = new TrayService();
            // Activating after showing brings the window to the front. The exit callback calls
            // Shutdown, which raises the Exit handler below.
            trayService.Initialize(
                () =>
                {
                    window.Show();
                    window.Activate();
                },
                () => desktop.Shutdown());

            // A hook that fails to start does not stop the app: the error goes to standard error
            // and the window still opens.
            if (!mouseHookService.Start())
            {
                Console.Error.WriteLine(mouseHookService.LastError);
            }

            // The view model and the hook are disposed before the diagnostics service they lead
            // to, and the tray icon goes last.
            desktop.Exit += (_, _) =>
            {
                viewModel.Dispose();
                mouseHookService.Dispose();
                // Its Dispose saves the collected diagnostics.
                diagnosticsService.Dispose();
                trayService.Dispose();
            };
        }

        // The base call comes after the wiring, so MainWindow is already set when the framework
        // continues.
        base.OnFrameworkInitializationCompleted();
    }
}
