/*
 * Declares a disposable hook with Start, Stop, IsRunning and a nullable LastError.
 */
namespace TordaTix.Abstractions.Contracts;

public interface IMouseHookService : IDisposable
{
    bool IsRunning { get; }

    string? LastError { get; }

    bool Start();

    void Stop();
}
