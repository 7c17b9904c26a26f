/*
 * Declares the state and result types nested in the main window view model. Calibration states are
 * immutable positional records. The button and wheel editors each pair the settings held as
 * Applied with an editable Draft. Projected log rows keep their source entry and action fixed,
 * while interval, reason and highlight stay settable. Small structs carry the result of
 * normalizing range and integer text input, and enums name the dialogs, panel placements and tabs.
 */
using TordaTix.Abstractions.Models;
using System;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    #region Calibration States

    /// <summary>
    /// An automatic double-click run for one button: the range end it has reached. The samples
    /// themselves are collected by the calibration session service, one button at a time.
    /// </summary>
    private sealed record DoubleClickCalibrationState(int CurrentThresholdMilliseconds);

    /// <summary>
    /// A positional record has no setters, so a changed state has to be a new instance, for example
    /// one built with a with expression.
    /// </summary>
    private sealed record DragCalibrationState(
        DateTimeOffset LastProcessedAt,
        int HoldsCount,
        int CurrentReleaseTimeoutMilliseconds,
        ClickLogEntry? StartEntry,
        long? PendingPhysicalReleaseTimestampMilliseconds);

    private sealed record WheelCalibrationState(
        DateTimeOffset LastProcessedAt,
        int TicksCount,
        int CurrentThresholdMilliseconds,
        ClickLogEntry? PreviousEntry);

    #endregion

    #region Editor States

    /// <summary>
    /// Applied is what the settings service holds for the button; Draft is what the editor shows
    /// and Apply will save.
    /// </summary>
    private sealed class ButtonEditorState
    {
        public ButtonFilterSettings Applied { get; set; } = new();

        public ButtonFilterSettings Draft { get; set; } = new();
    }

    /// <summary>
    /// Unlike ButtonEditorState, this is a record with init-only properties: swapping Applied or
    /// Draft means building a new state, and two states compare equal when both settings compare
    /// equal.
    /// </summary>
    private sealed record WheelEditorState
    {
        public WheelFilterSettings Applied { get; init; } = new();

        public WheelFilterSettings Draft { get; init; } = new();
    }

    #endregion

    #region Projected Button Log Entries

    private sealed class ProjectedButtonLogEntry
    {
        public ProjectedButtonLogEntry(
            ClickLogEntry sourceEntry,
            string action,
            long? intervalMilliseconds,
            string? reasonKey,
            bool isHighlighted)
        {
            SourceEntry = sourceEntry;
            Action = action;
            IntervalMilliseconds = intervalMilliseconds;
            ReasonKey = reasonKey;
            IsHighlighted = isHighlighted;
        }

        public ClickLogEntry SourceEntry { get; }
        public string Action { get; }
        /// <summary>
        /// Only these three can change after construction, so a row can be re-marked without being
        /// rebuilt.
        /// </summary>
        public long? IntervalMilliseconds { get; set; }
        public string? ReasonKey { get; set; }
        public bool IsHighlighted { get; set; }
    }

    #endregion

    #region Numeric Input Normalization

    /// <summary>
    /// With all parameters defaulted, default(RangeInputNormalization) has HasValueUpdate false,
    /// Start and End 0, and NormalizedText null.
    /// </summary>
    private readonly record struct RangeInputNormalization(
        bool HasValueUpdate = false,
        int Start = 0,
        int End = 0,
        string? NormalizedText = null);

    private readonly record struct IntegerInputNormalization(
        bool HasValueUpdate = false,
        int Value = 0,
        string? NormalizedText = null);

    /// <summary>
    /// None is the zero value, so an unset field of this type reads as None.
    /// </summary>
    public enum OverlayDialogKind
    {
        None,
        Settings,
        Instruction,
        Upgrade
    }

    public enum InformationPanelPlacementMode
    {
        Right,
        Bottom,
        Hidden
    }

    private enum LogTab
    {
        Repairs,
        Buttons,
        Wheel
    }

    private enum AnalyticsPanelTab
    {
        Info,
        Logs,
        Diagnostics
    }

    #endregion
}
