/*
 * Reacts to changes in the observable properties that CommunityToolkit.Mvvm generates, through the
 * partial On...Changed hooks its setters call when a value changes. Hooks for the button selection
 * editor do nothing while _isLoadingSelection is set, so loading a draft into the editor does not
 * write it straight back. Otherwise they clamp the value, refresh the matching input text and
 * commit the selection to the draft. Hooks for text boxes pass a flag by ref to shared parsing
 * helpers so that writing normalized text back does not re-enter them. Language, theme and
 * panel-placement hooks update dependent state and then persist UI preferences.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    private DiagnosticsIssueKind? _diagnosticsIssuePendingClear;

    [ObservableProperty]
    private DiagnosticsTarget? _selectedDiagnosticsTarget;

    [ObservableProperty]
    private DiagnosticsChartRange _selectedDiagnosticsChartRange;

    /// <summary>
    /// Each NotifyPropertyChangedFor attribute raises a change notification for the named computed
    /// property whenever the busy flag changes, so the activation button and form visibility update
    /// together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivateLicense))]
    [NotifyPropertyChangedFor(nameof(UpgradeActivationButtonLabel))]
    [NotifyPropertyChangedFor(nameof(IsLicenseActivationFormVisible))]
    [NotifyPropertyChangedFor(nameof(IsLicenseActivatedSummaryVisible))]
    private bool _isLicenseActivationBusy;

    [ObservableProperty]
    private bool _isProVersionEnabled;

    [ObservableProperty]
    private ProfileOptionViewModel? _selectedProfileOption;

    partial void OnIsStartupEnabledChanged(bool value)
    {
        ApplyStartupPreference();
    }

    partial void OnSelectedButtonKindChanged(MouseButton value)
    {
        // The draft values for the newly chosen button are loaded before the selection-derived
        // state is refreshed.
        LoadSelectionFromDraft();
        RefreshSelectionDerivedState();
    }

    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        RefreshLocalizedText();
        PersistUiPreferences();
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        // The pattern skips the theme switch when no Application instance exists, but the
        // notifications and persistence below still run.
        if (Avalonia.Application.Current is { } application)
        {
            application.RequestedThemeVariant = value
                ? Avalonia.Styling.ThemeVariant.Dark
                : Avalonia.Styling.ThemeVariant.Light;
        }

        // These computed properties depend on IsDarkTheme and have no generated notification, so
        // they are raised here by hand.
        OnPropertyChanged(nameof(ThemeIcon));
        OnPropertyChanged(nameof(ThemeToggleTooltip));
        OnPropertyChanged(nameof(IsDarkThemeSelected));
        OnPropertyChanged(nameof(IsLightThemeSelected));

        PersistUiPreferences();
    }

    partial void OnShowLeftButtonChanged(bool value)
    {
        HandleButtonVisibilityChanged();
    }

    partial void OnShowWheelButtonChanged(bool value)
    {
        HandleButtonVisibilityChanged();
    }

    partial void OnShowRightButtonChanged(bool value)
    {
        HandleButtonVisibilityChanged();
    }

    partial void OnShowMiddleButtonChanged(bool value)
    {
        HandleButtonVisibilityChanged();
    }

    partial void OnInformationPanelPlacementChanged(InformationPanelPlacementMode value)
    {
        // Only Right and Bottom are remembered as the last visible placement. Any other mode
        // leaves the remembered value unchanged.
        if (value is InformationPanelPlacementMode.Right or InformationPanelPlacementMode.Bottom)
        {
            _lastVisibleInformationPanelPlacement = value;
        }

        RefreshLayoutDerivedState();
        PersistUiPreferences();
    }

    partial void OnOverlayDialogModeChanged(OverlayDialogKind value)
    {
        // These flags are computed from OverlayDialogMode, so each one must be re-announced when
        // the mode changes.
        OnPropertyChanged(nameof(IsOverlayOpen));
        OnPropertyChanged(nameof(IsSettingsOverlayOpen));
        OnPropertyChanged(nameof(IsInstructionOverlayOpen));
        OnPropertyChanged(nameof(IsUpgradeOverlayOpen));
    }

    partial void OnIsSelectedButtonAutomaticChanged(bool value)
    {
        if (!_isLoadingSelection)
        {
            CommitSelectionToDraft();
        }
    }

    partial void OnSelectedDoubleClickFixEnabledChanged(bool value)
    {
        if (!_isLoadingSelection)
        {
            CommitSelectionToDraft();
        }
    }

    partial void OnSelectedDoubleClickRangeStartMillisecondsChanged(double value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        // Normalizing first means the input text and the committed draft both use the adjusted
        // range.
        NormalizeRangeValues();
        UpdateRangeInputText();
        CommitSelectionToDraft();
    }

    partial void OnSelectedDoubleClickRangeEndMillisecondsChanged(double value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        NormalizeRangeValues();
        UpdateRangeInputText();
        CommitSelectionToDraft();
    }

    partial void OnSelectedDoubleClickRangeInputTextChanged(string value)
    {
        if (_isLoadingSelection || _isNormalizingRangeInput)
        {
            return;
        }

        // The helper receives the current rounded start and end, a callback that writes parsed
        // values back, and a callback that writes normalized text. The guard flag is passed by ref
        // so the helper can set it, and the check above then returns early while the text is
        // rewritten.
        HandleRangeInputTextChanged(
            value,
            100,
            ref _isNormalizingRangeInput,
            () => (
                (int)Math.Round(SelectedDoubleClickRangeStartMilliseconds),
                (int)Math.Round(SelectedDoubleClickRangeEndMilliseconds)),
            (start, end) =>
            {
                SelectedDoubleClickRangeStartMilliseconds = start;
                SelectedDoubleClickRangeEndMilliseconds = end;
            },
            normalized => SelectedDoubleClickRangeInputText = normalized);
    }

    partial void OnSelectedPressRestoreThresholdMillisecondsChanged(double value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        // Example: 523.6 rounds to 524 and is clamped to 500. The assignment fires this hook again
        // with 500, which clamps to the same value and raises no further change. Math.Round uses
        // banker's rounding by default, so 52.5 becomes 52.
        SelectedPressRestoreThresholdMilliseconds = Clamp((int)Math.Round(value), 50, 500);
        UpdatePressRestoreInputText();
        CommitSelectionToDraft();
    }

    partial void OnSelectedPressRestoreThresholdInputTextChanged(string value)
    {
        if (_isLoadingSelection || _isNormalizingPressRestoreInput)
        {
            return;
        }

        // The parsed value is clamped to 50–500. Writing it to the numeric property fires the
        // handler above, which clamps it again, updates the text and commits the draft.
        HandleIntegerInputTextChanged(
            value,
            50,
            500,
            ref _isNormalizingPressRestoreInput,
            () => (int)Math.Round(SelectedPressRestoreThresholdMilliseconds),
            normalized => SelectedPressRestoreThresholdMilliseconds = normalized,
            normalized => SelectedPressRestoreThresholdInputText = normalized);
    }

    partial void OnSelectedDragFixEnabledChanged(bool value)
    {
        if (!_isLoadingSelection)
        {
            CommitSelectionToDraft();
        }
    }

    partial void OnIsSelectedDragAutomaticChanged(bool value)
    {
        if (!_isLoadingSelection)
        {
            CommitSelectionToDraft();
        }
    }

    partial void OnSelectedDragActivationDelayMillisecondsChanged(double value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        // The upper bound comes from MaximumDragActivationDelayMilliseconds and the lower bound is
        // fixed at 50.
        SelectedDragActivationDelayMilliseconds = Clamp((int)Math.Round(value), 50, MaximumDragActivationDelayMilliseconds);
        UpdateDragActivationInputText();
        CommitSelectionToDraft();
    }

    partial void OnSelectedDragActivationDelayInputTextChanged(string value)
    {
        if (_isLoadingSelection || _isNormalizingDragActivationInput)
        {
            return;
        }

        // This uses the same parse-and-write-back pattern as the press-restore input, bounded by
        // 50 and MaximumDragActivationDelayMilliseconds.
        HandleIntegerInputTextChanged(
            value,
            50,
            MaximumDragActivationDelayMilliseconds,
            ref _isNormalizingDragActivationInput,
            () => (int)Math.Round(SelectedDragActivationDelayMilliseconds),
            normalized => SelectedDragActivationDelayMilliseconds = normalized,
            normalized => SelectedDragActivationDelayInputText = normalized);
    }

    partial void OnSelectedDragReleaseTimeoutMillisecondsChanged(double value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        // Example: 0.4 rounds to 0 and is raised to the minimum of 1. A value of 180 is lowered to
        // 150.
        SelectedDragReleaseTimeoutMilliseconds = Clamp((int)Math.Round(value), 1, 150);
        UpdateDragReleaseInputText();
        CommitSelectionToDraft();
    }

    partial void OnSelectedDragReleaseTimeoutInputTextChanged(string value)
    {
        if (_isLoadingSelection || _isNormalizingDragReleaseInput)
        {
            return;
        }

        // Setting the numeric property here also fires the timeout handler above, which updates
        // the text and commits the draft. The ref flag keeps the resulting text change from
        // re-entering this hook.
        HandleIntegerInputTextChanged(
            value,
            1,
            150,
            ref _isNormalizingDragReleaseInput,
            () => (int)Math.Round(SelectedDragReleaseTimeoutMilliseconds),
            normalized => SelectedDragReleaseTimeoutMilliseconds = normalized,
            normalized => SelectedDragReleaseTimeoutInputText = normalized);
    }
}
