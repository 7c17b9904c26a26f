/*
 * Decides whether an observed interval should raise a threshold to one millisecond past that
 * interval, never beyond the maximum.
 */
using System;

namespace TordaTix.Core.Calibration;

public static class AutoCalibrationThresholdPolicy
{
    public static bool TryRaise(
        int currentThresholdMilliseconds,
        long intervalMilliseconds,
        int maximumThresholdMilliseconds,
        out int updatedThresholdMilliseconds)
    {
        if (intervalMilliseconds < currentThresholdMilliseconds ||
            intervalMilliseconds > maximumThresholdMilliseconds)
        {
            updatedThresholdMilliseconds = currentThresholdMilliseconds;
            return false;
        }

        // Example: current 80, maximum 150, interval 100 gives candidate 101 and true. Interval 79
        // or 160 leaves 80 and returns false. If current is already 150, the candidate 150 is
        // rejected.
        var candidate = Math.Min(maximumThresholdMilliseconds, (int)intervalMilliseconds + 1);
        if (candidate <= currentThresholdMilliseconds)
        {
            updatedThresholdMilliseconds = currentThresholdMilliseconds;
            return false;
        }

        updatedThresholdMilliseconds = candidate;
        return true;
    }
}
