/*
 * Timing constants in milliseconds that are set once at construction. App creates one instance and
 * gives the same object to the settings validator, the diagnostics service and the view model, so
 * an override reaches all three.
 */
namespace TordaTix.Abstractions.Models;

/// <summary>
/// Fixed timing bounds shared by validation, diagnostics and the automatic modes, in milliseconds.
/// </summary>
public sealed class InputTimingOptions
{
    public int DiagnosticsIssueUpperBoundMilliseconds { get; init; } = 50;

    public int CalibrationMaximumRecommendedThresholdMilliseconds { get; init; } = 150;

    public int CalibrationCandidateBounceUpperBoundMilliseconds { get; init; } = 150;

    /// <summary>
    /// Each automatic mode pairs a start with a maximum: buttons go from 20 to 120 ms and wheel
    /// reverse from 15 to 100 ms. Nothing here checks that the start stays below the maximum.
    /// </summary>
    public int ButtonAutoCalibrationStartThresholdMilliseconds { get; init; } = 20;

    public int ButtonAutoCalibrationMaximumThresholdMilliseconds { get; init; } = 120;

    public int DragAutoCalibrationStartActivationDelayMilliseconds { get; init; } = 300;

    public int DragAutoCalibrationStartReleaseTimeoutMilliseconds { get; init; } = 50;

    public int DragAutoCalibrationMaximumReleaseTimeoutMilliseconds { get; init; } = 150;

    public int WheelExtraTickAutomaticThresholdMilliseconds { get; init; } = 15;

    public int WheelReverseAutoCalibrationStartThresholdMilliseconds { get; init; } = 15;

    public int WheelReverseAutoCalibrationMaximumThresholdMilliseconds { get; init; } = 100;
}
