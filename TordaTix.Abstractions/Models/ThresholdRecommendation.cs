namespace TordaTix.Abstractions.Models;

/// <summary>
/// A calibration result: the threshold that would catch the captured bounces.
/// </summary>
public sealed record ThresholdRecommendation(
    MouseButton Button,
    int RecommendedThresholdMilliseconds,
    int CurrentThresholdMilliseconds,
    int CapturedSampleCount,
    int SuspectedBounceSampleCount);
