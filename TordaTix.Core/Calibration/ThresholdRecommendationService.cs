/*
 * Derives a recommended threshold for a button from calibration intervals. Only intervals at or
 * below the candidate bounce bound are kept. Their roughly 90th-percentile value plus a safety
 * margin is then clamped to the configured minimum and maximum. With fewer than five kept
 * intervals, or none at all, the result is the current RangeEndMilliseconds clamped the same way.
 * The number of kept intervals is reported as the suspected bounce count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Calibration;

public sealed class ThresholdRecommendationService
{
    public ThresholdRecommendation Calculate(
        MouseButton button,
        IReadOnlyList<long> intervals,
        ButtonFilterSettings currentSettings,
        CalibrationSettings calibrationSettings)
    {
        var currentThreshold = currentSettings.RangeEndMilliseconds;
        if (intervals.Count == 0)
        {
            return new ThresholdRecommendation(
                Button: button,
                RecommendedThresholdMilliseconds: Clamp(
                    currentThreshold,
                    calibrationSettings.MinimumRecommendedThresholdMilliseconds,
                    calibrationSettings.MaximumRecommendedThresholdMilliseconds),
                CurrentThresholdMilliseconds: currentThreshold,
                CapturedSampleCount: 0,
                SuspectedBounceSampleCount: 0);
        }

        // Intervals above the bound take no part in the percentile and are not counted as
        // suspected bounces.
        var orderedIntervals = intervals
            .Where(value => value <= calibrationSettings.CandidateBounceUpperBoundMilliseconds)
            .OrderBy(value => value)
            .ToArray();

        if (orderedIntervals.Length < 5)
        {
            var fallbackThreshold = Clamp(
                currentThreshold,
                calibrationSettings.MinimumRecommendedThresholdMilliseconds,
                calibrationSettings.MaximumRecommendedThresholdMilliseconds);

            return new ThresholdRecommendation(
                Button: button,
                RecommendedThresholdMilliseconds: fallbackThreshold,
                CurrentThresholdMilliseconds: currentThreshold,
                CapturedSampleCount: intervals.Count,
                SuspectedBounceSampleCount: orderedIntervals.Length);
        }

        // Example: 12 kept intervals gives ceil(10.8) − 1 = 10, the eleventh smallest. Five kept
        // intervals gives index 4, the largest.
        var percentileIndex = (int)Math.Ceiling(orderedIntervals.Length * 0.9) - 1;
        percentileIndex = percentileIndex < 0 ? 0 : percentileIndex;
        var rawRecommendation = (int)orderedIntervals[percentileIndex] + calibrationSettings.SafetyMarginMilliseconds;
        var recommendation = Clamp(
            rawRecommendation,
            calibrationSettings.MinimumRecommendedThresholdMilliseconds,
            calibrationSettings.MaximumRecommendedThresholdMilliseconds);

        return new ThresholdRecommendation(
            Button: button,
            RecommendedThresholdMilliseconds: recommendation,
            CurrentThresholdMilliseconds: currentThreshold,
            CapturedSampleCount: intervals.Count,
            SuspectedBounceSampleCount: orderedIntervals.Length);
    }

    /// <summary>
    /// The minimum is tested first, so a value below it returns the minimum even when the minimum
    /// exceeds the maximum.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }
}
