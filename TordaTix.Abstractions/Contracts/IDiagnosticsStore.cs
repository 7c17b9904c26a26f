/*
 * Declares loading DiagnosticsPersistentState and saving it with a bool result.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface IDiagnosticsStore
{
    DiagnosticsPersistentState Load();

    bool Save(DiagnosticsPersistentState state);
}
