/*
 * Holds the main window's services, preferences and layout state, and the helpers that read or
 * write them. Most services are nullable: with one missing, the method that needs it skips the
 * work or loads design sample data instead. Preferences are loaded from the settings service under
 * a guard flag, and each later change is written back by PersistUiPreferences. A language change
 * re-texts the window, rebuilds the log rows and diagnostics, and reloads profiles. Dispose stops
 * the refresh timer, then ends each double-click calibration run and applies what it has learned.
 */
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;
using TordaTix.UI.Localization;
using TordaTix.UI.Services;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    private const double HorizontalWindowWidth = 1140d;
    private const double VerticalWindowWidth = 600d;
    private const double VerticalWindowHeight = 1060d;
    private const double VerticalInformationPanelMinimumHeight = 300d;
    private const double VerticalInformationPanelMaximumHeight = 720d;
    /// <summary>
    /// The settings validator caps the activation delay at the same value.
    /// </summary>
    private const int MaximumDragActivationDelayMilliseconds = 1000;

    /// <summary>
    /// Every name computed from the information panel placement, raised together when it changes.
    /// </summary>
    private static readonly string[] LayoutPropertyNames =
    [
        nameof(WindowWidth), nameof(WindowHeight), nameof(WindowMinWidth), nameof(WindowMinHeight),
        nameof(WindowMaxHeight), nameof(MainContentPrimaryRowHeight), nameof(MainContentSecondaryRowHeight),
        nameof(InformationPanelMinHeight), nameof(InformationPanelMaxHeight), nameof(SettingsPanelColumnSpan),
        nameof(InformationPanelColumn), nameof(InformationPanelRow), nameof(InformationPanelColumnSpan),
        nameof(IsInformationPanelVisible), nameof(IsInformationPanelRight), nameof(IsInformationPanelBottom),
        nameof(IsInformationPanelHidden), nameof(IsRestoreInformationPanelButtonVisible)
    ];

    /// <summary>
    /// The calibration steps read their upper limits from these options, the highest values a
    /// threshold may be raised to.
    /// </summary>
    private readonly InputTimingOptions _timingOptions;
    /// <summary>
    /// Each service may be null. The methods that use one check it first, so the view model also
    /// runs with none of them.
    /// </summary>
    private readonly IStartupService? _startupService;
    private readonly IAppSettingsService? _settingsService;
    private readonly IProfilesService? _profilesService;
    private readonly IClickLogService? _clickLogService;
    private readonly IClickAnalyticsService? _clickAnalyticsService;
    private readonly ICalibrationSessionService? _calibrationSessionService;
    private readonly IDiagnosticsService? _diagnosticsService;
    private readonly ILicenseActivationClient? _licenseActivationClient;
    private readonly ILicenseStateService? _licenseStateService;
    private readonly IDeviceFingerprintService? _deviceFingerprintService;
    private readonly SettingsTransferTool _settingsTransferTool = new();
    /// <summary>
    /// Drives RefreshRuntimeState. It is nullable because the design-time path has no timer, and
    /// Dispose stops it only when present.
    /// </summary>
    private readonly DispatcherTimer? _refreshTimer;
    /// <summary>
    /// True only while LoadPreferencesSnapshot runs. PersistUiPreferences returns early while it is
    /// set.
    /// </summary>
    private bool _isLoadingPreferences;
    private InformationPanelPlacementMode _lastVisibleInformationPanelPlacement = InformationPanelPlacementMode.Right;
    /// <summary>
    /// Diagnostics are refreshed on each tick only while this holds the diagnostics tab.
    /// </summary>
    private AnalyticsPanelTab _selectedAnalyticsPanelTab = AnalyticsPanelTab.Info;

    [ObservableProperty]
    private bool _isStartupEnabled;
    /// <summary>
    /// Set from Languages by the design-time constructor before anything reads it.
    /// </summary>
    [ObservableProperty]
    private LanguageOption _selectedLanguage = null!;
    [ObservableProperty]
    private bool _isDarkTheme;
    [ObservableProperty]
    private bool _showRightButton = true;
    [ObservableProperty]
    private bool _showMiddleButton = true;
    [ObservableProperty]
    private InformationPanelPlacementMode _informationPanelPlacement;
    [ObservableProperty]
    private OverlayDialogKind _overlayDialogMode;
    [ObservableProperty]
    private double _settingsChangeMessageOpacity;

    /// <summary>
    /// Falls back to the catalog's default code while SelectedLanguage is still unset, even though
    /// it is declared non-null.
    /// </summary>
    public string SelectedLanguageCode => SelectedLanguage?.Code ?? UiLanguageCatalog.DefaultLanguageCode;

    /// <summary>
    /// The culture used for counts, percentages and log timestamps.
    /// </summary>
    public CultureInfo UiCulture => UiLanguageCatalog.GetCultureInfo(SelectedLanguageCode);

    public bool IsUpgradeOverlayOpen => OverlayDialogMode == OverlayDialogKind.Upgrade;

    private string Text(string key) => UiTextCatalog.Get(SelectedLanguageCode, key);

    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros, so 33.333 becomes "33.33" and 20
    /// becomes "20". The decimal separator comes from the UI culture.
    /// </summary>
    private string FormatUiPercentage(double value) => value.ToString("0.##", UiCulture);

    /// <summary>
    /// Re-texts the window after a language change: one notification with an empty name makes every
    /// binding read its property again, and the rows built from text are built again.
    /// </summary>
    private void RefreshLocalizedText()
    {
        OnPropertyChanged(string.Empty);
        SettingsChangeMessage = string.Empty;
        // Forgetting the rendered snapshot makes RebuildLogEntries refill the rows with texts in
        // the new language. With empty logs the comparison still matches, but then there are no
        // rows to re-text.
        _lastRenderedLogSnapshot = Array.Empty<ClickLogEntry>();
        if (_clickLogService is null)
        {
            // With no log service there is nothing to rebuild from, so the design sample rows are
            // rendered again in the new language.
            LoadDesignLogEntries();
        }
        else
        {
            RebuildLogEntries();
        }

        // Clearing the timestamps makes the next refresh rebuild tiles and cards in the new
        // language.
        _lastDiagnosticsOverviewGeneratedAtUtc = DateTimeOffset.MinValue;
        _lastDiagnosticsDetailGeneratedAtUtc = DateTimeOffset.MinValue;
        if (_diagnosticsService is null)
        {
            LoadDesignDiagnosticsState();
        }
        else
        {
            RefreshDiagnosticsState();
        }

        LoadProfilesSnapshot();
    }

    private string GetButtonLongDisplayName(MouseButton button) => button switch
    {
        MouseButton.Left => Text("LeftButton"),
        MouseButton.Right => Text("RightButton"),
        MouseButton.Middle => Text("MiddleButton"),
        MouseButton.Wheel => Text("WheelTab"),
        _ => button.ToString()
    };

    private string GetButtonShortDisplayName(MouseButton button) => button switch
    {
        MouseButton.Left => Text("LeftButtonShort"),
        MouseButton.Right => Text("RightButtonShort"),
        MouseButton.Middle => Text("MiddleButtonShort"),
        MouseButton.Wheel => Text("WheelTab"),
        _ => button.ToString()
    };

    private string BuildButtonTabLabel(MouseButton button) => GetButtonShortDisplayName(button);

    /// <summary>
    /// Auto or Manual while the filter is on, and the off text otherwise.
    /// </summary>
    private string BuildSelectionModeText(bool isEnabled, bool isAutomatic)
    {
        if (!isEnabled)
        {
            return Text("DisabledMode");
        }

        return isAutomatic ? Text("AutoModeButton") : Text("ManualModeButton");
    }

    /// <summary>
    /// The three mode buttons share one width, wide enough for the longest label of the language.
    /// </summary>
    private double CalculateModeButtonWidth()
    {
        // About nine units per character plus 24 for padding, never below 72. A six-letter label
        // gives ceil(54) + 24 = 78, and a four-letter one gives 60, which is raised to 72.
        var longestLabelLength = new[] { AutoModeButtonLabel, ManualModeButtonLabel, DisableButtonLabel }.Max(label => label.Length);
        return Math.Max(72d, Math.Ceiling(longestLabelLength * 9d) + 24d);
    }

    private void LoadPreferencesSnapshot(AppPreferences preferences)
    {
        // The values come from the settings file, so the change handlers must not write them back
        // one by one.
        _isLoadingPreferences = true;
        try
        {
            // The stored code is mapped to a supported one first. If no language option matches
            // it, the current selection stays.
            var languageCode = UiLanguageCatalog.ResolveSupportedCode(preferences.Language);
            SelectedLanguage = Languages.FirstOrDefault(item => item.Code == languageCode) ?? SelectedLanguage;
            IsDarkTheme = preferences.UseDarkTheme;
            ShowLeftButton = preferences.ShowLeftButton;
            ShowWheelButton = preferences.ShowWheelButton;
            ShowRightButton = preferences.ShowRightButton;
            ShowMiddleButton = preferences.ShowMiddleButton;
            // The stored text is parsed case-insensitively. An unknown or empty value falls back
            // to the right-hand placement.
            InformationPanelPlacement = Enum.TryParse<InformationPanelPlacementMode>(preferences.InformationPanelPlacement, true, out var placement)
                ? placement
                : InformationPanelPlacementMode.Right;
        }
        finally
        {
            // Cleared in finally so that a failing setter cannot leave persistence switched off
            // for good.
            _isLoadingPreferences = false;
        }
    }

    private void PersistUiPreferences()
    {
        // Skips the write while a snapshot is being loaded, and when there is no settings service.
        if (_isLoadingPreferences || _settingsService is null)
        {
            return;
        }

        // Starts from the stored preferences and replaces only the UI fields, so other preference
        // fields keep their stored values. ShowInformationBlock is derived from the placement and
        // is false only for Hidden.
        _settingsService.UpdatePreferences(_settingsService.GetPreferences() with
        {
            Language = SelectedLanguageCode,
            UseDarkTheme = IsDarkTheme,
            ShowLeftButton = ShowLeftButton,
            ShowWheelButton = ShowWheelButton,
            ShowRightButton = ShowRightButton,
            ShowMiddleButton = ShowMiddleButton,
            ShowInformationBlock = InformationPanelPlacement != InformationPanelPlacementMode.Hidden,
            InformationPanelPlacement = InformationPanelPlacement.ToString()
        });
    }

    private void ApplyStartupPreference()
    {
        // The design-time constructor sets the flag before any service exists.
        if (_startupService is null)
        {
            return;
        }

        // The flag is pushed to the service on every call, whether the startup entry is being
        // turned on or off.
        if (IsStartupEnabled)
        {
            _startupService.Enable();
        }
        else
        {
            _startupService.Disable();
        }
    }

    private void RefreshLayoutDerivedState()
    {
        foreach (var name in LayoutPropertyNames)
        {
            OnPropertyChanged(name);
        }
    }

    private bool IsButtonVisible(MouseButton button) => button switch
    {
        MouseButton.Left => ShowLeftButton,
        MouseButton.Wheel => ShowWheelButton,
        MouseButton.Right => ShowRightButton,
        MouseButton.Middle => ShowMiddleButton,
        _ => false
    };

    /// <summary>
    /// Counts the four main buttons, from zero to four.
    /// </summary>
    private int CountVisibleMainButtons() =>
        new[] { ShowLeftButton, ShowWheelButton, ShowRightButton, ShowMiddleButton }.Count(isVisible => isVisible);

    /// <summary>
    /// One main button always stays: hiding the last one shows the selected button again, which is
    /// the one that was hidden. A hidden selected button hands the selection to the first visible
    /// one.
    /// </summary>
    private void HandleButtonVisibilityChanged()
    {
        if (CountVisibleMainButtons() == 0)
        {
            switch (SelectedButtonKind)
            {
                case MouseButton.Wheel:
                    ShowWheelButton = true;
                    break;
                case MouseButton.Right:
                    ShowRightButton = true;
                    break;
                case MouseButton.Middle:
                    ShowMiddleButton = true;
                    break;
                default:
                    ShowLeftButton = true;
                    break;
            }

            return;
        }

        if (!IsButtonVisible(SelectedButtonKind))
        {
            // Candidates are tried in the order left, wheel, right, middle. The visible count is
            // above zero here, so First always finds one.
            SelectedButtonKind = new[] { MouseButton.Left, MouseButton.Wheel, MouseButton.Right, MouseButton.Middle }
                .First(IsButtonVisible);
        }

        OnPropertyChanged(nameof(IsLeftButtonVisible));
        OnPropertyChanged(nameof(IsWheelButtonVisible));
        OnPropertyChanged(nameof(IsRightButtonVisible));
        OnPropertyChanged(nameof(IsMiddleButtonVisible));
        OnPropertyChanged(nameof(VisibleMainButtonsCount));
        // Persisted after the notifications. PersistUiPreferences writes nothing while a snapshot
        // is loading.
        PersistUiPreferences();
    }

    public void Dispose()
    {
        // The timer is stopped first, so no refresh step runs between the calibration stops.
        _refreshTimer?.Stop();
        // A double-click run keeps what its session has learned so far.
        foreach (var button in _doubleClickCalibrationStates.Keys.ToArray())
        {
            // StopDoubleClickCalibration removes the button's state, so the loop walks a copy of
            // the keys. Passing true applies the session's recommendation so far.
            StopDoubleClickCalibration(button, true);
        }
    }
}
