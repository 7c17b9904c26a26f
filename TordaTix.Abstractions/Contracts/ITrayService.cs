/*
 * Declares a disposable tray initialized with show-window and exit callbacks.
 */
namespace TordaTix.Abstractions.Contracts;

public interface ITrayService : IDisposable
{
    void Initialize(Action showMainWindow, Action exitApplication);
}
