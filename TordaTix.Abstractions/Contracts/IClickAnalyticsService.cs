/*
 * Declares reading a ClickAnalyticsSnapshot and a parameterless Reset.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IClickAnalyticsService
{
    ClickAnalyticsSnapshot GetSnapshot();

    void Reset();
}
