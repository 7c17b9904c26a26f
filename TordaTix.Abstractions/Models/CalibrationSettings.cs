/*
 * Calibration limits as an init-only record, with every property given a default so that a plain
 * new instance can be used.
 */
namespace TordaTix.Abstractions.Models;

public sealed record CalibrationSettings
{
    public int TargetSampleCount { get; init; } = 150;

    public int CandidateBounceUpperBoundMilliseconds { get; init; } = 50;

    public int MinimumRecommendedThresholdMilliseconds { get; init; } = 20;

    public int MaximumRecommendedThresholdMilliseconds { get; init; } = 50;

    public int SafetyMarginMilliseconds { get; init; } = 5;
}
