/*
 * Declares one asynchronous activation call taking a request and an optional cancellation token.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.Abstractions.Contracts;

public interface ILicenseActivationClient
{
    Task<LicenseActivationResult> ActivateAsync(
        LicenseActivationRequest request,
        CancellationToken cancellationToken = default);
}
