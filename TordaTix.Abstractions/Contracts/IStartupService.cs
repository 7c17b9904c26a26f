/*
 * Declares checking, enabling and disabling startup, each returning a bool.
 */
namespace TordaTix.Abstractions.Contracts;

public interface IStartupService
{
    bool IsEnabled();

    bool Enable();

    bool Disable();
}
