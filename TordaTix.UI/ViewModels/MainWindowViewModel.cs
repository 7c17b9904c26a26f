/*
 * View model for the main window. It keeps per-button editor state, wheel filter state,
 * diagnostics summary text and license input, and it exposes localized labels through Text(key),
 * layout sizes that follow the information panel placement, and tab and overlay selection flags.
 * The private constructor fills in defaults, fixed sample counters and sample log and diagnostics
 * entries. The public constructor runs that first, then stores the services and loads preferences,
 * settings, profiles and calibrations from them. It then refreshes runtime state once and starts a
 * 350 ms UI-thread timer that keeps calling RefreshRuntimeState.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;
using TordaTix.UI.Localization;
using TordaTix.UI.Models;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds the default until the public constructor replaces it with the supplied runtime info,
    /// or with Default again when none is passed.
    /// </summary>
    private readonly ApplicationRuntimeInfo _runtimeInfo = ApplicationRuntimeInfo.Default;
    /// <summary>
    /// Keyed by button, but the constructor adds only Left, Right and Middle. Wheel settings are
    /// held in _wheelState instead, so Wheel has no entry here.
    /// </summary>
    private readonly Dictionary<MouseButton, ButtonEditorState> _buttonStates = new();
    /// <summary>
    /// Starts empty, and nothing in this constructor code adds to it.
    /// </summary>
    private readonly Dictionary<MouseButton, DoubleClickCalibrationState> _doubleClickCalibrationStates = new();
    /// <summary>
    /// Starts empty, like the double-click calibration map.
    /// </summary>
    private readonly Dictionary<MouseButton, DragCalibrationState> _dragCalibrationStates = new();
    /// <summary>
    /// Not readonly, so the whole wheel state object can be swapped rather than only edited in
    /// place.
    /// </summary>
    private WheelEditorState _wheelState = new();
    /// <summary>
    /// Starts as an empty array, so the field is never null before any log has been rendered.
    /// </summary>
    private IReadOnlyList<ClickLogEntry> _lastRenderedLogSnapshot = Array.Empty<ClickLogEntry>();
    /// <summary>
    /// Drives the three Is…LogTabSelected flags and the copy and reset availability switches.
    /// </summary>
    private LogTab _selectedLogTab = LogTab.Buttons;
    /// <summary>
    /// The toolkit attribute generates a public SelectedButtonKind property that raises
    /// PropertyChanged when set. The same applies to every [ObservableProperty] field below.
    /// </summary>
    [ObservableProperty]
    private MouseButton _selectedButtonKind = MouseButton.Left;
    [ObservableProperty]
    private bool _showLeftButton = true;
    [ObservableProperty]
    private bool _showWheelButton = true;
    [ObservableProperty]
    private string _settingsChangeMessage = string.Empty;
    [ObservableProperty]
    private bool _selectedDoubleClickFixEnabled = true;
    /// <summary>
    /// Range text is written as start-end. The double-click range has no numeric companion field
    /// here.
    /// </summary>
    [ObservableProperty]
    private string _selectedDoubleClickRangeInputText = "0-50";
    /// <summary>
    /// Paired with the text field below, so both start at 150.
    /// </summary>
    [ObservableProperty]
    private double _selectedPressRestoreThresholdMilliseconds = 150d;
    [ObservableProperty]
    private string _selectedPressRestoreThresholdInputText = "150";
    /// <summary>
    /// Drag activation and release delays are held only as text here, starting at 300 and 50.
    /// </summary>
    [ObservableProperty]
    private string _selectedDragActivationDelayInputText = "300";
    [ObservableProperty]
    private string _selectedDragReleaseTimeoutInputText = "50";
    /// <summary>
    /// Paired with the "0-15" text below, whose end value matches 15.
    /// </summary>
    [ObservableProperty]
    private double _selectedWheelExtraTickRangeEndMilliseconds = 15d;
    [ObservableProperty]
    private string _selectedWheelExtraTickRangeInputText = "0-15";
    [ObservableProperty]
    private double _selectedWheelReverseRangeEndMilliseconds = 15d;
    [ObservableProperty]
    private string _selectedWheelReverseRangeInputText = "0-15";
    /// <summary>
    /// Built positionally with every boolean argument false and every optional argument null.
    /// </summary>
    private DiagnosticsRecommendation _currentDiagnosticsRecommendation = new(false, false, false, false, null, null, null, null, null, null, null);
    /// <summary>
    /// All diagnostics detail and summary strings start empty until diagnostics state is loaded.
    /// </summary>
    [ObservableProperty]
    private string _diagnosticsDetailTitle = string.Empty;
    [ObservableProperty]
    private string _diagnosticsDetailIconPathData = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryPrimaryLabel = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryPrimaryValue = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummarySecondaryLabel = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummarySecondaryValue = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryTertiaryLabel = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryTertiaryValue = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryPercentLabel = string.Empty;
    [ObservableProperty]
    private string _diagnosticsSummaryPercentValue = string.Empty;
    /// <summary>
    /// Starts as the empty snapshot, before InitializeLicenseState runs.
    /// </summary>
    private LicenseStateSnapshot _licenseSnapshot = LicenseStateSnapshot.Empty;
    /// <summary>
    /// Setting the key input also raises PropertyChanged for CanActivateLicense, so anything bound
    /// to it re-evaluates on each keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivateLicense))]
    private string _licenseKeyInput = string.Empty;
    /// <summary>
    /// Also notifies HasLicenseStatusMessage, so its visibility tracks the message text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLicenseStatusMessage))]
    private string _licenseStatusMessage = string.Empty;
    [ObservableProperty]
    private string _activeLicenseKeyPrefix = string.Empty;
    /// <summary>
    /// The collection expression creates an empty collection, which LoadProfilesSnapshot can fill
    /// in the public constructor.
    /// </summary>
    public ObservableCollection<ProfileOptionViewModel> ProfileOptions { get; } = [];

    /// <summary>
    /// Sets up collections, defaults and fixed sample data. The public constructor chains to this
    /// one, so these values stay in place unless the later loads overwrite them.
    /// </summary>
    private MainWindowViewModel(InputTimingOptions timingOptions)
    {
        _timingOptions = timingOptions;
        // The language list must be filled before SelectedLanguage is chosen below.
        Languages = new ObservableCollection<LanguageOption>(UiLanguageCatalog.CreateLanguageOptions());
        RepairEntries = new ObservableCollection<LogEntryItemViewModel>();
        ButtonEntries = new ObservableCollection<LogEntryItemViewModel>();
        HoldEntries = new ObservableCollection<LogEntryItemViewModel>();
        WheelEntries = new ObservableCollection<LogEntryItemViewModel>();
        DiagnosticsTiles = new ObservableCollection<DiagnosticsTileItemViewModel>();
        DiagnosticsIssues = new ObservableCollection<DiagnosticsIssueItemViewModel>();
        DiagnosticsCharts = new ObservableCollection<DiagnosticsChartCardItemViewModel>();
        // Only the three physical buttons get editor state. Wheel is left out here.
        _buttonStates[MouseButton.Left] = new ButtonEditorState();
        _buttonStates[MouseButton.Right] = new ButtonEditorState();
        _buttonStates[MouseButton.Middle] = new ButtonEditorState();
        // Prefers ru-RU and falls back to the first catalog entry. Languages[0] throws if the
        // catalog returns no options.
        SelectedLanguage = Languages.FirstOrDefault(item => item.Code == "ru-RU") ?? Languages[0];
        InitializePremiumState();
        // Runs here before any services exist, and runs again in the public constructor once the
        // license services are assigned.
        InitializeLicenseState();
        IsDarkTheme = true;
        IsStartupEnabled = true;
        InformationPanelPlacement = InformationPanelPlacementMode.Right;
        // Set before LoadSelectionFromDraft so that the draft values are loaded for the Left
        // button.
        SelectedButtonKind = MouseButton.Left;
        LoadSelectionFromDraft();

        // Fixed sample counters, e.g. 30 total and 6 filtered, which also make
        // CanResetAnalyticsMetrics true from the start.
        TotalClicksCount = 30;
        FilteredClicksCount = 6;
        RealDoubleClicksCount = 3;
        DragSuppressedCount = 1;
        TotalDragCount = 4;
        LoadDesignLogEntries();
        LoadDesignDiagnosticsState();

        // Runs last so every label reflects the language selected above.
        RefreshLocalizedText();
    }

    /// <summary>
    /// The license, fingerprint, timing and runtime-info arguments are optional. Timing options
    /// default to a new InputTimingOptions before the chained constructor runs.
    /// </summary>
    public MainWindowViewModel(
        IMouseHookService mouseHookService,
        IStartupService startupService,
        IAppSettingsService settingsService,
        IProfilesService profilesService,
        IClickLogService clickLogService,
        IClickAnalyticsService clickAnalyticsService,
        ICalibrationSessionService calibrationSessionService,
        IDiagnosticsService diagnosticsService,
        ILicenseActivationClient? licenseActivationClient = null,
        ILicenseStateService? licenseStateService = null,
        IDeviceFingerprintService? deviceFingerprintService = null,
        InputTimingOptions? timingOptions = null,
        ApplicationRuntimeInfo? runtimeInfo = null)
        : this(timingOptions ?? new InputTimingOptions())
    {
        _startupService = startupService;
        _settingsService = settingsService;
        _profilesService = profilesService;
        _clickLogService = clickLogService;
        _clickAnalyticsService = clickAnalyticsService;
        _calibrationSessionService = calibrationSessionService;
        _diagnosticsService = diagnosticsService;
        _licenseActivationClient = licenseActivationClient;
        _licenseStateService = licenseStateService;
        _deviceFingerprintService = deviceFingerprintService;
        _runtimeInfo = runtimeInfo ?? ApplicationRuntimeInfo.Default;
        // Runs again now that the license services are set, replacing the state built without
        // them.
        InitializeLicenseState();
        // Preferences are loaded before the current settings and profiles.
        LoadPreferencesSnapshot(_settingsService.GetPreferences());
        LoadSettingsSnapshot(_settingsService.GetCurrent());
        LoadProfilesSnapshot();
        RestoreAutomaticCalibrations(null);
        // Replaces the true default with the actual state reported by the startup service.
        IsStartupEnabled = _startupService.IsEnabled();
        // One immediate refresh, so the first view does not wait for the first timer tick.
        RefreshRuntimeState();

        // A DispatcherTimer ticks on the UI thread, so RefreshRuntimeState can touch bound
        // collections directly, about every 350 ms.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _refreshTimer.Tick += (_, _) => RefreshRuntimeState();
        _refreshTimer.Start();
    }

    public ObservableCollection<LanguageOption> Languages { get; }

    public ObservableCollection<LogEntryItemViewModel> RepairEntries { get; }

    public ObservableCollection<LogEntryItemViewModel> ButtonEntries { get; }

    public ObservableCollection<LogEntryItemViewModel> HoldEntries { get; }

    public ObservableCollection<LogEntryItemViewModel> WheelEntries { get; }

    public ObservableCollection<DiagnosticsTileItemViewModel> DiagnosticsTiles { get; }

    public ObservableCollection<DiagnosticsIssueItemViewModel> DiagnosticsIssues { get; }

    public ObservableCollection<DiagnosticsChartCardItemViewModel> DiagnosticsCharts { get; }

    public string WindowTitle => Text("WindowTitle");

    /// <summary>
    /// Right placement uses the horizontal width. Bottom and hidden both use the vertical width.
    /// </summary>
    public double WindowWidth => IsInformationPanelRight
        ? HorizontalWindowWidth
        : VerticalWindowWidth;

    /// <summary>
    /// Right gives 692, Bottom gives VerticalWindowHeight, and Hidden falls through to 692 again.
    /// </summary>
    public double WindowHeight => IsInformationPanelRight
        ? 692d
        : IsInformationPanelBottom
            ? VerticalWindowHeight
            : 692d;

    /// <summary>
    /// Minimum size equals the computed size, so the window cannot shrink below the layout for the
    /// current placement.
    /// </summary>
    public double WindowMinWidth => WindowWidth;

    public double WindowMinHeight => WindowHeight;

    /// <summary>
    /// With the panel hidden the height is locked to WindowHeight (692). Otherwise it may grow up
    /// to 4000.
    /// </summary>
    public double WindowMaxHeight => IsInformationPanelHidden
        ? WindowHeight
        : 4000d;

    /// <summary>
    /// With the panel at the bottom, the settings row sizes to content and the panel row takes the
    /// remaining space. The other placements swap the two rows.
    /// </summary>
    public GridLength MainContentPrimaryRowHeight => IsInformationPanelBottom
        ? GridLength.Auto
        : new GridLength(1d, GridUnitType.Star);

    public GridLength MainContentSecondaryRowHeight => IsInformationPanelBottom
        ? new GridLength(1d, GridUnitType.Star)
        : GridLength.Auto;

    /// <summary>
    /// NaN leaves Avalonia's Height unset, so both panels size through layout rather than a fixed
    /// value.
    /// </summary>
    public double SettingsPanelHeight => double.NaN;

    public double InformationPanelHeight => double.NaN;

    /// <summary>
    /// Height limits apply only when the panel sits at the bottom. Otherwise the minimum is 0 and
    /// the maximum is 4000.
    /// </summary>
    public double InformationPanelMinHeight => IsInformationPanelBottom
        ? VerticalInformationPanelMinimumHeight
        : 0d;

    public double InformationPanelMaxHeight => IsInformationPanelBottom
        ? VerticalInformationPanelMaximumHeight
        : 4000d;

    public VerticalAlignment InformationPanelVerticalAlignment => VerticalAlignment.Stretch;

    public string HeaderTitle => Text("HeaderTitle");

    public string StartupLabel => Text("StartupLabel");

    public string LanguageLabel => Text("LanguageLabel");

    public string VisibleButtonsLabel => Text("VisibleButtonsLabel");

    public string InformationPanelPlacementLabel => Text("InformationPanelPlacementLabel");

    public string InformationPanelRightLabel => Text("InformationPanelRightLabel");

    public string InformationPanelBottomLabel => Text("InformationPanelBottomLabel");

    public string InformationPanelHiddenLabel => Text("InformationPanelHiddenLabel");

    public string ThemeModeLabel => Text("ThemeModeLabel");

    public string DarkThemeLabel => Text("DarkThemeLabel");

    public string LightThemeLabel => Text("LightThemeLabel");

    public string SettingsTooltip => Text("SettingsTooltip");

    public string SettingsDialogTitle => Text("SettingsDialogTitle");

    public string LogsHeader => Text("LogsHeader");

    public string InfoTabLabel => Text("InfoTab");

    public string LogsTabLabel => Text("LogsTab");

    public string DiagnosticsTabLabel => Text("DiagnosticsTab");

    public string RepairsTabLabel => Text("RepairsTab");

    public string ButtonsTabLabel => Text("ButtonsTab");

    public string WheelTabLabel => Text("WheelTab");

    public string TotalClicksLabel => Text("AnalyticsTotalClicks");

    public string FilteredClicksLabel => Text("AnalyticsFiltered");

    public string DragSuppressedLabel => Text("AnalyticsDragSuppressed");

    public string ExtraWheelTicksLabel => Text("AnalyticsWheelExtraTicks");

    public string ReverseWheelScrollsLabel => Text("AnalyticsWheelReverse");

    public string FilteredClicksValue => BuildFilteredClicksValue();

    public string DragSuppressedValue => BuildDragSuppressedValue();

    /// <summary>
    /// Both wheel counters are shown as plain integers with no formatting.
    /// </summary>
    public string ExtraWheelTicksValue => SuppressedExtraWheelTicksCount.ToString();

    public string ReverseWheelScrollsValue => SuppressedReverseWheelTicksCount.ToString();

    public string SelectedLogSummaryText => BuildSelectedLogSummaryText();

    public string ActiveSettingsTitle => Text("ActiveSettingsTitle");

    public string NoActiveSettingsText => Text("NoActiveSettingsText");

    public IReadOnlyList<string> ActiveSettingLines => BuildActiveSettingLines();

    public string EmptyLogText => Text("LogEmpty");

    /// <summary>
    /// Shows a moon in dark theme and a sun in light theme.
    /// </summary>
    public string ThemeIcon => IsDarkTheme ? "☾" : "☀";

    public string ThemeToggleTooltip => IsDarkTheme ? Text("SwitchLightTheme") : Text("SwitchDarkTheme");

    public string InstructionTooltip => Text("InstructionTooltip");

    public string CopyTooltip => Text("CopyTooltip");

    public string ClearTooltip => Text("ClearTooltip");

    public string ExportSettingsLabel => Text("ExportSettings");

    public string ImportSettingsLabel => Text("ImportSettings");

    public string SettingsTransferSectionTitle => Text("SettingsTransferSectionTitle");

    public string InstructionLabel => Text("Instruction");

    public string InstructionDialogTitle => Text("InstructionDialogTitle");

    public string InstructionDialogBody => Text("InstructionDialogBody");

    public string CloseLabel => Text("Close");

    public string RestoreAnalyticsTooltip => Text("RestoreAnalyticsTooltip");

    public string InstructionLineOne => Text("InstructionLineOne");

    public string InstructionLineTwo => Text("InstructionLineTwo");

    public string SettingsBlockHeader => Text("SettingsBlockHeader");

    public string RangeInfoTooltip => Text("RangeInfoTooltip");

    public string DragActivationInfoTooltip => Text("DragActivationInfoTooltip");

    public string DragReleaseInfoTooltip => Text("DragReleaseInfoTooltip");

    public string PressRestoreInfoTooltip => Text("PressRestoreInfoTooltip");

    public string WheelExtraTickInfoTooltip => Text("WheelExtraTickInfoTooltip");

    public string WheelReverseInfoTooltip => Text("WheelReverseInfoTooltip");

    /// <summary>
    /// Combines the localized header with the current mode text, e.g. "&lt;header&gt;:
    /// &lt;mode&gt;".
    /// </summary>
    public string DragFixHeader => $"{Text("DragFixHeader")}: {BuildSelectionModeText(SelectedDragFixEnabled, IsSelectedDragAutomatic)}";

    /// <summary>
    /// Names the action a click would take, so an enabled fix shows the Disable text.
    /// </summary>
    public string DragToggleLabel => SelectedDragFixEnabled ? Text("Disable") : Text("Enable");

    /// <summary>
    /// Shows the mode the button switches to: automatic selection shows the manual-mode label.
    /// </summary>
    public string DragModeToggleLabel => IsSelectedDragAutomatic
        ? Text("ManualModeButton")
        : Text("AutoModeButton");

    public string DragActivationLabel => Text("DragActivation");

    public string DragReleaseLabel => Text("DragRelease");

    public string PressRestoreLabel => Text("PressRestore");

    public string DoubleClickSectionTitle =>
        $"{Text("DoubleClickSectionTitle")}: {BuildSelectionModeText(SelectedDoubleClickFixEnabled, IsSelectedButtonAutomatic)}";

    public string DoubleClickToggleLabel => SelectedDoubleClickFixEnabled ? Text("Disable") : Text("Enable");

    public string DoubleClickModeToggleLabel => IsSelectedButtonAutomatic
        ? Text("ManualModeButton")
        : Text("AutoModeButton");

    public string AutoModeButtonLabel => Text("AutoModeButton");

    public string ManualModeButtonLabel => Text("ManualModeButton");

    public string DisableButtonLabel => Text("Disable");

    public string RangeLabel => Text("Range");

    public string WheelExtraTickSectionTitle =>
        $"{Text("WheelExtraTickSectionTitle")}: {BuildSelectionModeText(SelectedWheelExtraTickFilterEnabled, IsSelectedWheelExtraTickAutomatic)}";

    public string WheelReverseSectionTitle =>
        $"{Text("WheelReverseSectionTitle")}: {BuildSelectionModeText(SelectedWheelReverseFilterEnabled, IsSelectedWheelReverseAutomatic)}";

    /// <summary>
    /// The label column width depends on the selected language code, so longer translations get a
    /// wider column.
    /// </summary>
    public double SliderLabelColumnWidth => UiLanguageCatalog.GetSliderLabelColumnWidth(SelectedLanguageCode);

    public double ModeButtonWidth => CalculateModeButtonWidth();

    /// <summary>
    /// With the panel on the right, settings take column 0 and the panel takes column 1, row 0.
    /// Otherwise the panel moves to row 1 and both span two columns.
    /// </summary>
    public int SettingsPanelColumnSpan => IsInformationPanelRight ? 1 : 2;

    public int InformationPanelColumn => IsInformationPanelRight ? 1 : 0;

    public int InformationPanelRow => IsInformationPanelRight ? 0 : 1;

    public int InformationPanelColumnSpan => IsInformationPanelRight ? 1 : 2;

    public int InformationPanelRowSpan => 1;

    public string SelectedButtonDisplayName => GetButtonLongDisplayName(SelectedButtonKind);

    public string SelectedButtonShortDisplayName => GetButtonShortDisplayName(SelectedButtonKind);

    /// <summary>
    /// Each tab label is built per button, including Wheel, even though Wheel has no entry in
    /// _buttonStates.
    /// </summary>
    public string LeftButtonTabLabel => BuildButtonTabLabel(MouseButton.Left);

    public string WheelButtonTabLabel => BuildButtonTabLabel(MouseButton.Wheel);

    public string RightButtonTabLabel => BuildButtonTabLabel(MouseButton.Right);

    public string MiddleButtonTabLabel => BuildButtonTabLabel(MouseButton.Middle);

    public string ApplyForSelectedButtonLabel => Text("ApplyForButton");

    public string ResetForSelectedButtonLabel => Text("ResetForButton");

    public string SummaryLineOne => BuildSummaryLineOne();

    public string SummaryLineTwo => BuildSummaryLineTwo();

    public string SummaryLineThree => BuildSummaryLineThree();

    public bool IsLeftButtonSelected => SelectedButtonKind == MouseButton.Left;

    public bool IsWheelButtonSelected => SelectedButtonKind == MouseButton.Wheel;

    public bool IsRightButtonSelected => SelectedButtonKind == MouseButton.Right;

    public bool IsMiddleButtonSelected => SelectedButtonKind == MouseButton.Middle;

    /// <summary>
    /// Visibility mirrors the Show… flags one to one.
    /// </summary>
    public bool IsLeftButtonVisible => ShowLeftButton;

    public bool IsWheelButtonVisible => ShowWheelButton;

    public bool IsRightButtonVisible => ShowRightButton;

    public bool IsMiddleButtonVisible => ShowMiddleButton;

    public int VisibleMainButtonsCount => CountVisibleMainButtons();

    /// <summary>
    /// These three flags follow _selectedAnalyticsPanelTab, and the log sub-tabs and toolbar below
    /// appear only while Logs is selected.
    /// </summary>
    public bool IsInfoTabSelected => _selectedAnalyticsPanelTab == AnalyticsPanelTab.Info;

    public bool IsLogsTabSelected => _selectedAnalyticsPanelTab == AnalyticsPanelTab.Logs;

    public bool IsDiagnosticsTabSelected => _selectedAnalyticsPanelTab == AnalyticsPanelTab.Diagnostics;

    public bool IsRepairLogTabSelected => _selectedLogTab == LogTab.Repairs;

    public bool IsButtonLogTabSelected => _selectedLogTab == LogTab.Buttons;

    public bool IsWheelLogTabSelected => _selectedLogTab == LogTab.Wheel;

    /// <summary>
    /// Both tab counts are fixed at 3 rather than counted.
    /// </summary>
    public int VisibleAnalyticsTabsCount => 3;

    public int VisibleLogTabsCount => 3;

    public bool IsLogSubtabsVisible => IsLogsTabSelected;

    public bool IsLogActionsToolbarVisible => IsLogsTabSelected;

    public bool CanCopyAnalyticsMetrics => true;

    /// <summary>
    /// True as soon as any one counter, button or wheel, is above zero.
    /// </summary>
    public bool CanResetAnalyticsMetrics => TotalClicksCount > 0 ||
        FilteredClicksCount > 0 ||
        RealDoubleClicksCount > 0 ||
        DragSuppressedCount > 0 ||
        TotalDragCount > 0 ||
        SuppressedExtraWheelTicksCount > 0 ||
        SuppressedReverseWheelTicksCount > 0;

    public bool HasRepairEntries => RepairEntries.Count > 0;

    public bool HasButtonEntries => ButtonEntries.Count > 0;

    public bool HasWheelEntries => WheelEntries.Count > 0;

    public bool IsRepairLogEmpty => !HasRepairEntries;

    public bool IsButtonLogEmpty => !HasButtonEntries;

    public bool IsWheelLogEmpty => !HasWheelEntries;

    /// <summary>
    /// Requires the Logs tab and a summary that is not empty or whitespace. The summary is rebuilt
    /// on every read.
    /// </summary>
    public bool IsSelectedLogSummaryVisible => IsLogsTabSelected && !string.IsNullOrWhiteSpace(SelectedLogSummaryText);

    /// <summary>
    /// Calls BuildActiveSettingLines on each read, so the list is rebuilt every time this is
    /// checked.
    /// </summary>
    public bool HasActiveSettingLines => ActiveSettingLines.Count > 0;

    public bool HasNoActiveSettingLines => !HasActiveSettingLines;

    /// <summary>
    /// Any overlay mode other than None counts as open.
    /// </summary>
    public bool IsOverlayOpen => OverlayDialogMode != OverlayDialogKind.None;

    public bool IsSettingsOverlayOpen => OverlayDialogMode == OverlayDialogKind.Settings;

    public bool IsInstructionOverlayOpen => OverlayDialogMode == OverlayDialogKind.Instruction;

    /// <summary>
    /// Visible for any placement other than Hidden, which covers both Right and Bottom.
    /// </summary>
    public bool IsInformationPanelVisible => InformationPanelPlacement != InformationPanelPlacementMode.Hidden;

    public bool IsInformationPanelRight => InformationPanelPlacement == InformationPanelPlacementMode.Right;

    public bool IsInformationPanelBottom => InformationPanelPlacement == InformationPanelPlacementMode.Bottom;

    public bool IsInformationPanelHidden => InformationPanelPlacement == InformationPanelPlacementMode.Hidden;

    public bool IsRestoreInformationPanelButtonVisible => IsInformationPanelHidden;

    public bool IsDarkThemeSelected => IsDarkTheme;

    public bool IsLightThemeSelected => !IsDarkTheme;

    /// <summary>
    /// A tab can be copied only when its own collection has entries. Any unlisted tab value yields
    /// false.
    /// </summary>
    public bool CanCopySelectedLogTab => _selectedLogTab switch
    {
        LogTab.Repairs => HasRepairEntries,
        LogTab.Buttons => HasButtonEntries,
        LogTab.Wheel => HasWheelEntries,
        _ => false
    };

    /// <summary>
    /// Same rule as copying: a tab can be reset only when its own collection has entries.
    /// </summary>
    public bool CanResetSelectedLogTab => _selectedLogTab switch
    {
        LogTab.Repairs => HasRepairEntries,
        LogTab.Buttons => HasButtonEntries,
        LogTab.Wheel => HasWheelEntries,
        _ => false
    };

    /// <summary>
    /// Checks the applied state of the Left, Right and Middle entries only, since Wheel has no
    /// entry in _buttonStates.
    /// </summary>
    public bool HasAnyAppliedDoubleClickFixEnabled => _buttonStates.Values.Any(state => state.Applied.IsEnabled);


}
