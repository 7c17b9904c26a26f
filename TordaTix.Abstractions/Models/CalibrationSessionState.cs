/*
 * Immutable snapshot of a calibration run for one mouse button, holding sample counts and an
 * optional threshold recommendation.
 */
namespace TordaTix.Abstractions.Models;

public sealed record CalibrationSessionState(
    bool IsActive,
    bool IsCompleted,
    MouseButton Button,
    int TargetSampleCount,
    int CapturedSampleCount,
    int SuspectedBounceSampleCount = 0,
    int RealDoubleClickSampleCount = 0,
    ThresholdRecommendation? Recommendation = null);
