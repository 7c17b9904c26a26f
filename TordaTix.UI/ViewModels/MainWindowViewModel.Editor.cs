/*
 * Keeps the editor's bound values, their text boxes and the button and wheel drafts in step, and
 * saves settings through the settings service. Each button has an applied and a draft block in
 * _buttonStates; the wheel has its own pair in _wheelState. Loading copies a draft into the bound
 * properties with _isLoadingSelection set, so the change handlers do nothing, and then rewrites
 * the texts. An edit runs the other way: typed text is parsed into values, values are kept within
 * their ranges, and texts are rewritten under a per-box flag so their handlers ignore the write.
 * The result is then committed to the draft and the derived names are re-raised.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Manual extra-tick ranges end at 50 ms, as ApplySettings stores them.
    /// </summary>
    private const int MaximumWheelExtraTickRangeMilliseconds = 50;
    /// <summary>
    /// Upper bound for the reverse-scroll range, used both when values are normalised and when
    /// typed ranges are cut.
    /// </summary>
    private const int MaximumWheelReverseRangeMilliseconds = 100;

    /// <summary>
    /// Set while code writes many bound values at once. Handlers that check it skip normalising and
    /// committing, so a bulk load or a grouped edit commits once rather than once per property.
    /// </summary>
    private bool _isLoadingSelection;
    /// <summary>
    /// One flag per text box, set while code writes that box, so its change handler does not parse
    /// the written text again.
    /// </summary>
    private bool _isNormalizingRangeInput;
    private bool _isNormalizingPressRestoreInput;
    private bool _isNormalizingDragActivationInput;
    private bool _isNormalizingDragReleaseInput;

    /// <summary>
    /// In automatic mode, the double-click range may reach the calibration maximum instead of 100.
    /// </summary>
    [ObservableProperty]
    private bool _isSelectedButtonAutomatic;

    /// <summary>
    /// Every name computed from the edited values, the selection or the applied settings.
    /// </summary>
    private static readonly string[] SelectionPropertyNames =
    [
        nameof(SelectedButtonDisplayName), nameof(SelectedButtonShortDisplayName), nameof(IsLeftButtonSelected),
        nameof(IsWheelButtonSelected), nameof(IsRightButtonSelected), nameof(IsMiddleButtonSelected),
        nameof(DoubleClickSectionTitle), nameof(DoubleClickToggleLabel), nameof(DoubleClickModeToggleLabel),
        nameof(DragFixHeader), nameof(DragToggleLabel), nameof(DragModeToggleLabel), nameof(WheelExtraTickSectionTitle),
        nameof(WheelReverseSectionTitle), nameof(HasAnyAppliedDoubleClickFixEnabled), nameof(ActiveSettingLines),
        nameof(HasActiveSettingLines), nameof(HasNoActiveSettingLines)
    ];

    /// <summary>
    /// Applies the lower bound first, then the upper: Clamp(120, 0, 100) gives 100 and Clamp(-3, 0,
    /// 100) gives 0. If the minimum is above the maximum, the maximum wins.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum) => Math.Min(Math.Max(value, minimum), maximum);

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a button with no entry; the selection
    /// code checks with TryGetValue or ContainsKey before calling these.
    /// </summary>
    private ButtonFilterSettings GetAppliedSettings(MouseButton button) => _buttonStates[button].Applied;

    private ButtonFilterSettings GetDraftSettings(MouseButton button) => _buttonStates[button].Draft;

    private void SetDraftSettings(MouseButton button, ButtonFilterSettings settings) => _buttonStates[button].Draft = settings;

    private static ButtonFilterSettings CreateResetButtonSettings() => new();

    private static WheelFilterSettings CreateResetWheelSettings() => new();

    /// <summary>
    /// Saves one button's block and keeps what the service holds as the applied state.
    /// </summary>
    private void PersistButtonSettings(MouseButton button, ButtonFilterSettings settings)
    {
        // Without a service, nothing is saved and the applied block stays as it was.
        if (_settingsService is null)
        {
            return;
        }

        var current = _settingsService.GetCurrent();
        // Replaces only this button's block in the current settings. Right and Middle have their
        // own branches; any other button writes the left block.
        var saved = _settingsService.Update(button switch
        {
            MouseButton.Right => current with { RightButton = settings },
            MouseButton.Middle => current with { MiddleButton = settings },
            _ => current with { LeftButton = settings }
        });
        // Applied is taken from what Update returned, not from the argument, so any change the
        // service makes while saving shows up here.
        _buttonStates[button].Applied = saved.GetButtonSettings(button);
    }

    private void PersistWheelSettings(WheelFilterSettings settings)
    {
        // The returned settings are not read, so callers set _wheelState themselves. With no
        // service, the null-conditional call does nothing.
        _settingsService?.Update(_settingsService.GetCurrent() with { Wheel = settings });
    }

    /// <summary>
    /// Takes a whole settings set (start-up, profile switch, import) as both applied and draft.
    /// </summary>
    private void LoadSettingsSnapshot(AppSettings settings)
    {
        foreach (var (button, state) in _buttonStates)
        {
            // Afterwards, draft equals applied for every button, so no unsaved button edit
            // survives a snapshot load.
            state.Applied = settings.GetButtonSettings(button);
            state.Draft = state.Applied;
        }

        // A new wheel state drops any wheel draft in the same way.
        _wheelState = new WheelEditorState { Applied = settings.Wheel, Draft = settings.Wheel };
        LoadSelectionFromDraft();
        RefreshSelectionDerivedState();
    }

    /// <summary>
    /// Shows the selected button's draft and the wheel draft in the editors. The change handlers
    /// stay quiet while the values are loaded; the texts are written afterwards.
    /// </summary>
    private void LoadSelectionFromDraft()
    {
        // While this is set, the setters below still raise change notifications. The handlers that
        // check the flag skip normalising and committing, so drafts are not rewritten from
        // half-loaded values.
        _isLoadingSelection = true;
        try
        {
            // When the selected kind has no button state, the button fields keep their last values
            // and only the wheel fields load.
            if (_buttonStates.TryGetValue(SelectedButtonKind, out var state))
            {
                var draft = state.Draft;
                SelectedDoubleClickFixEnabled = draft.IsEnabled;
                IsSelectedButtonAutomatic = draft.IsAutomaticMode;
                SelectedDoubleClickRangeStartMilliseconds = draft.RangeStartMilliseconds;
                SelectedDoubleClickRangeEndMilliseconds = draft.RangeEndMilliseconds;
                SelectedPressRestoreThresholdMilliseconds = draft.PressRestoreThresholdMilliseconds;
                SelectedDragFixEnabled = draft.IsDragFixEnabled;
                IsSelectedDragAutomatic = draft.IsDragAutomaticMode;
                SelectedDragActivationDelayMilliseconds = draft.DragActivationDelayMilliseconds;
                SelectedDragReleaseTimeoutMilliseconds = draft.DragReleaseTimeoutMilliseconds;
            }

            var wheel = _wheelState.Draft;
            SelectedWheelExtraTickFilterEnabled = wheel.IsExtraTickFilterEnabled;
            IsSelectedWheelExtraTickAutomatic = wheel.IsExtraTickFilterAutomaticMode;
            SelectedWheelExtraTickRangeStartMilliseconds = wheel.ExtraTickRangeStartMilliseconds;
            SelectedWheelExtraTickRangeEndMilliseconds = wheel.ExtraTickRangeEndMilliseconds;
            SelectedWheelReverseFilterEnabled = wheel.IsReverseScrollFilterEnabled;
            IsSelectedWheelReverseAutomatic = wheel.IsReverseScrollFilterAutomaticMode;
            SelectedWheelReverseRangeStartMilliseconds = wheel.ReverseScrollRangeStartMilliseconds;
            SelectedWheelReverseRangeEndMilliseconds = wheel.ReverseScrollRangeEndMilliseconds;
        }
        finally
        {
            // Reset in finally, so an exception during loading cannot leave every handler muted.
            _isLoadingSelection = false;
        }

        // Texts are written after all values are in place, under their own normalizing flags.
        UpdateAllInputTexts();
    }

    /// <summary>
    /// Writes the edited values into the drafts: the wheel's always, a button's while a button is
    /// selected. Apply later saves the draft of the selected tab.
    /// </summary>
    private void CommitSelectionToDraft()
    {
        // The bound values are doubles. Math.Round uses banker's rounding, so 12.5 is stored as 12
        // and 13.5 as 14.
        _wheelState = _wheelState with
        {
            Draft = _wheelState.Draft with
            {
                IsExtraTickFilterEnabled = SelectedWheelExtraTickFilterEnabled,
                IsExtraTickFilterAutomaticMode = IsSelectedWheelExtraTickAutomatic,
                ExtraTickRangeStartMilliseconds = (int)Math.Round(SelectedWheelExtraTickRangeStartMilliseconds),
                ExtraTickRangeEndMilliseconds = (int)Math.Round(SelectedWheelExtraTickRangeEndMilliseconds),
                IsReverseScrollFilterEnabled = SelectedWheelReverseFilterEnabled,
                IsReverseScrollFilterAutomaticMode = IsSelectedWheelReverseAutomatic,
                ReverseScrollRangeStartMilliseconds = (int)Math.Round(SelectedWheelReverseRangeStartMilliseconds),
                ReverseScrollRangeEndMilliseconds = (int)Math.Round(SelectedWheelReverseRangeEndMilliseconds)
            }
        };

        // The button draft is updated only when the selected kind has a state; the wheel draft
        // above is updated on every call.
        if (_buttonStates.ContainsKey(SelectedButtonKind))
        {
            SetDraftSettings(SelectedButtonKind, GetDraftSettings(SelectedButtonKind) with
            {
                IsEnabled = SelectedDoubleClickFixEnabled,
                IsAutomaticMode = IsSelectedButtonAutomatic,
                RangeStartMilliseconds = (int)Math.Round(SelectedDoubleClickRangeStartMilliseconds),
                RangeEndMilliseconds = (int)Math.Round(SelectedDoubleClickRangeEndMilliseconds),
                PressRestoreThresholdMilliseconds = (int)Math.Round(SelectedPressRestoreThresholdMilliseconds),
                IsDragFixEnabled = SelectedDragFixEnabled,
                IsDragAutomaticMode = IsSelectedDragAutomatic,
                DragActivationDelayMilliseconds = (int)Math.Round(SelectedDragActivationDelayMilliseconds),
                DragReleaseTimeoutMilliseconds = (int)Math.Round(SelectedDragReleaseTimeoutMilliseconds)
            });
        }

        // Re-raised after every commit, so labels and summary lines follow the edit.
        RefreshSelectionDerivedState();
    }

    private void RefreshSelectionDerivedState()
    {
        foreach (var name in SelectionPropertyNames)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Runs a mode command's several changes as one edit: normalised, shown and committed once.
    /// </summary>
    private void UpdateSelectionState(Action update)
    {
        // Muting the handlers lets the update set several properties without each one normalising
        // or committing on its own.
        _isLoadingSelection = true;
        try
        {
            update();
            // Both ranges are normalised while still muted, so whatever the update set is in range
            // before anything is shown or committed.
            NormalizeRangeValues();
            NormalizeWheelRangeValues();
        }
        finally
        {
            _isLoadingSelection = false;
        }

        // Texts and draft are then updated once, from the normalised values.
        UpdateAllInputTexts();
        CommitSelectionToDraft();
    }

    /// <summary>
    /// Keeps the double-click range whole, inside 0 to its maximum and with the start not past the
    /// end. Automatic mode may reach the calibration maximum.
    /// </summary>
    private void NormalizeRangeValues()
    {
        // Manual ranges stop at 100 ms; automatic ranges stop at the configured calibration
        // maximum.
        var maximum = IsSelectedButtonAutomatic ? _timingOptions.ButtonAutoCalibrationMaximumThresholdMilliseconds : 100;
        // Example with maximum 100: start 30.4 and end 20 become 30 and 30; a start of 150 becomes
        // 100, and the end follows it to 100.
        var (start, end) = NormalizeRange(SelectedDoubleClickRangeStartMilliseconds, SelectedDoubleClickRangeEndMilliseconds, maximum);
        SelectedDoubleClickRangeStartMilliseconds = start;
        SelectedDoubleClickRangeEndMilliseconds = end;
    }

    private void NormalizeWheelRangeValues()
    {
        // Keeps the extra-tick range within 0 to 50 ms and the reverse range within 0 to 100 ms.
        var (extraStart, extraEnd) = NormalizeRange(SelectedWheelExtraTickRangeStartMilliseconds, SelectedWheelExtraTickRangeEndMilliseconds, MaximumWheelExtraTickRangeMilliseconds);
        SelectedWheelExtraTickRangeStartMilliseconds = extraStart;
        SelectedWheelExtraTickRangeEndMilliseconds = extraEnd;
        var (reverseStart, reverseEnd) = NormalizeRange(SelectedWheelReverseRangeStartMilliseconds, SelectedWheelReverseRangeEndMilliseconds, MaximumWheelReverseRangeMilliseconds);
        SelectedWheelReverseRangeStartMilliseconds = reverseStart;
        SelectedWheelReverseRangeEndMilliseconds = reverseEnd;
    }

    private static (int Start, int End) NormalizeRange(double start, double end, int maximum)
    {
        // The start is rounded and kept within 0 to the maximum first, then the end within start
        // to the maximum, so the start never passes the end. Example: (-5, 200) with maximum 100
        // gives (0, 100).
        var normalizedStart = Clamp((int)Math.Round(start), 0, maximum);
        return (normalizedStart, Clamp((int)Math.Round(end), normalizedStart, maximum));
    }

    private void UpdateAllInputTexts()
    {
        // Writes the double-click and both wheel range texts, then the three single-number texts.
        UpdateRangeInputText();
        UpdatePressRestoreInputText();
        UpdateDragActivationInputText();
        UpdateDragReleaseInputText();
    }

    /// <summary>
    /// Writes the three range texts as "start-end". The normalizing flag keeps the text handlers
    /// from parsing this output again.
    /// </summary>
    private void UpdateRangeInputText()
    {
        // All three range texts share this one flag.
        _isNormalizingRangeInput = true;
        try
        {
            SelectedDoubleClickRangeInputText = FormatRange(SelectedDoubleClickRangeStartMilliseconds, SelectedDoubleClickRangeEndMilliseconds);
            SelectedWheelExtraTickRangeInputText = FormatRange(SelectedWheelExtraTickRangeStartMilliseconds, SelectedWheelExtraTickRangeEndMilliseconds);
            SelectedWheelReverseRangeInputText = FormatRange(SelectedWheelReverseRangeStartMilliseconds, SelectedWheelReverseRangeEndMilliseconds);
        }
        finally
        {
            _isNormalizingRangeInput = false;
        }
    }

    private void UpdatePressRestoreInputText()
    {
        _isNormalizingPressRestoreInput = true;
        try
        {
            SelectedPressRestoreThresholdInputText = FormatInteger(SelectedPressRestoreThresholdMilliseconds);
        }
        finally
        {
            _isNormalizingPressRestoreInput = false;
        }
    }

    private void UpdateDragActivationInputText()
    {
        _isNormalizingDragActivationInput = true;
        try
        {
            SelectedDragActivationDelayInputText = FormatInteger(SelectedDragActivationDelayMilliseconds);
        }
        finally
        {
            _isNormalizingDragActivationInput = false;
        }
    }

    private void UpdateDragReleaseInputText()
    {
        _isNormalizingDragReleaseInput = true;
        try
        {
            SelectedDragReleaseTimeoutInputText = FormatInteger(SelectedDragReleaseTimeoutMilliseconds);
        }
        finally
        {
            _isNormalizingDragReleaseInput = false;
        }
    }

    /// <summary>
    /// Rounds and uses the invariant culture, so the text parses back with the invariant parsing
    /// below; 45.6 gives "46".
    /// </summary>
    private static string FormatInteger(double value) => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 10 and 45.6 give "10-46".
    /// </summary>
    private static string FormatRange(double start, double end) => $"{FormatInteger(start)}-{FormatInteger(end)}";

    /// <summary>
    /// Applies a typed "start-end" range once it reads as one. A text still being typed (no end
    /// yet, or a start past the end) changes nothing; an end past the maximum is cut to it and the
    /// text is rewritten.
    /// </summary>
    private void HandleRangeInputTextChanged(
        string text,
        int maximum,
        ref bool isNormalizing,
        Func<(int Start, int End)> getCurrent,
        Action<int, int> apply,
        Action<string> setText)
    {
        // The current values are passed in so that a range equal to them is not applied again.
        var normalization = NormalizeRangeInput(text, maximum, getCurrent());
        if (normalization.HasValueUpdate)
        {
            // Values are applied before the text is rewritten. For the wheel ranges, each setter
            // already normalises and rewrites the texts through HandleWheelRangeValueChanged.
            apply(normalization.Start, normalization.End);
        }

        // The text is rewritten only when the normalised text differs. Examples with maximum 50:
        // "20-80" becomes "20-50", " 5 - 9" becomes "5-9" and "05-9" becomes "5-9".
        if (normalization.NormalizedText is { } normalizedText && normalizedText != text)
        {
            // The caller's own flag is set through ref, so its text handler ignores this write.
            isNormalizing = true;
            try
            {
                setText(normalizedText);
            }
            finally
            {
                isNormalizing = false;
            }
        }
    }

    private static RangeInputNormalization NormalizeRangeInput(string text, int maximum, (int Start, int End) current)
    {
        // Splits at every dash and trims each piece. NumberStyles.None allows digits only, so a
        // sign, a third piece or a number beyond the int range is rejected.
        var parts = text.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var start) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var end))
        {
            // Text that cannot be read, such as "20-" while the end is still being typed, returns
            // default, which the handler takes as no update and no text.
            return default;
        }

        // Only the end is cut to the maximum. A start above the maximum then lies past the end and
        // is rejected: "60-70" with maximum 50 changes nothing.
        end = Math.Min(end, maximum);
        if (start > end)
        {
            return default;
        }

        // Marks an update only when the pair differs from the current one; the text is always the
        // plain "start-end" form.
        return new RangeInputNormalization((start, end) != current, start, end, $"{start}-{end}");
    }

    /// <summary>
    /// Applies a typed whole number. A number below the minimum may still be typed, so it changes
    /// nothing; one above the maximum is cut to it and the text is rewritten.
    /// </summary>
    private void HandleIntegerInputTextChanged(
        string text,
        int minimum,
        int maximum,
        ref bool isNormalizing,
        Func<int> getCurrent,
        Action<int> apply,
        Action<string> setText)
    {
        // Same flow as the range handler: the value is applied first, then the text is rewritten
        // under the caller's flag if it differs.
        var normalization = NormalizeIntegerInput(text, minimum, maximum, getCurrent());
        if (normalization.HasValueUpdate)
        {
            apply(normalization.Value);
        }

        if (normalization.NormalizedText is { } normalizedText && normalizedText != text)
        {
            isNormalizing = true;
            try
            {
                setText(normalizedText);
            }
            finally
            {
                isNormalizing = false;
            }
        }
    }

    private static IntegerInputNormalization NormalizeIntegerInput(string text, int minimum, int maximum, int current)
    {
        // Digits only, after trimming. A value below the minimum counts as still being typed and
        // changes nothing; with a minimum of 10, "1" on the way to "150" does nothing.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < minimum)
        {
            return default;
        }

        // A value above the maximum is cut: "2500" with maximum 1000 becomes 1000, and the text is
        // rewritten to "1000".
        value = Math.Min(value, maximum);
        return new IntegerInputNormalization(value != current, value, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Toggle changes go straight to the draft, except during a load or a grouped edit.
    /// </summary>
    partial void OnSelectedWheelExtraTickFilterEnabledChanged(bool value) => CommitUnlessLoading();

    partial void OnIsSelectedWheelExtraTickAutomaticChanged(bool value) => CommitUnlessLoading();

    partial void OnSelectedWheelReverseFilterEnabledChanged(bool value) => CommitUnlessLoading();

    partial void OnIsSelectedWheelReverseAutomaticChanged(bool value) => CommitUnlessLoading();

    /// <summary>
    /// All four wheel range values run the same normalise, rewrite and commit path.
    /// </summary>
    partial void OnSelectedWheelExtraTickRangeStartMillisecondsChanged(double value) => HandleWheelRangeValueChanged();

    partial void OnSelectedWheelExtraTickRangeEndMillisecondsChanged(double value) => HandleWheelRangeValueChanged();

    partial void OnSelectedWheelReverseRangeStartMillisecondsChanged(double value) => HandleWheelRangeValueChanged();

    partial void OnSelectedWheelReverseRangeEndMillisecondsChanged(double value) => HandleWheelRangeValueChanged();

    partial void OnSelectedWheelExtraTickRangeInputTextChanged(string value)
    {
        // Skips loads and the code's own writes to this text, so only text typed by the user is
        // parsed.
        if (_isLoadingSelection || _isNormalizingRangeInput)
        {
            return;
        }

        HandleRangeInputTextChanged(
            value,
            MaximumWheelExtraTickRangeMilliseconds,
            ref _isNormalizingRangeInput,
            () => ((int)Math.Round(SelectedWheelExtraTickRangeStartMilliseconds), (int)Math.Round(SelectedWheelExtraTickRangeEndMilliseconds)),
            (start, end) =>
            {
                // Setting the start first normalises it against the old end. Example: with (10,
                // 20) and the text "30-40", the start setter gives (30, 30), then the end setter
                // gives (30, 40).
                SelectedWheelExtraTickRangeStartMilliseconds = start;
                SelectedWheelExtraTickRangeEndMilliseconds = end;
            },
            normalized => SelectedWheelExtraTickRangeInputText = normalized);
    }

    partial void OnSelectedWheelReverseRangeInputTextChanged(string value)
    {
        if (_isLoadingSelection || _isNormalizingRangeInput)
        {
            return;
        }

        // Same as the extra-tick handler, except that typed ends are cut at 100 ms.
        HandleRangeInputTextChanged(
            value,
            MaximumWheelReverseRangeMilliseconds,
            ref _isNormalizingRangeInput,
            () => ((int)Math.Round(SelectedWheelReverseRangeStartMilliseconds), (int)Math.Round(SelectedWheelReverseRangeEndMilliseconds)),
            (start, end) =>
            {
                SelectedWheelReverseRangeStartMilliseconds = start;
                SelectedWheelReverseRangeEndMilliseconds = end;
            },
            normalized => SelectedWheelReverseRangeInputText = normalized);
    }

    private void CommitUnlessLoading()
    {
        // Used by the toggle handlers, which need no normalising.
        if (!_isLoadingSelection)
        {
            CommitSelectionToDraft();
        }
    }

    /// <summary>
    /// The wheel's counterpart of the double-click range handlers in MainWindowViewModel.ChangeHandlers.cs.
    /// </summary>
    private void HandleWheelRangeValueChanged()
    {
        // During a load or a grouped edit the caller handles the texts itself.
        // UpdateSelectionState also normalises; LoadSelectionFromDraft writes the texts but does
        // not normalise.
        if (_isLoadingSelection)
        {
            return;
        }

        // Writing normalised values back re-enters this handler once for each property that
        // changed. The nested pass finds the values already in range, so it only rewrites the
        // texts and commits again.
        NormalizeWheelRangeValues();
        // Rewrites all three range texts, not just the wheel ones, under the shared range flag.
        UpdateRangeInputText();
        CommitSelectionToDraft();
    }
}
