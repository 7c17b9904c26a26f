/*
 * Declares starting, stopping and reading a calibration session for one MouseButton, each
 * returning CalibrationSessionState; the sample count is optional.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface ICalibrationSessionService
{
    CalibrationSessionState StartSession(MouseButton button, int? targetSampleCount = null);

    CalibrationSessionState StopSession();

    CalibrationSessionState GetState();
}
