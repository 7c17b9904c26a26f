// Stand-in for the licence server: it always refuses, so no token is ever issued.
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Stubs;

public sealed class RefusingLicenseActivationClient : ILicenseActivationClient
{
    public Task<LicenseActivationResult> ActivateAsync(
        LicenseActivationRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new LicenseActivationResult(
            false,
            null,
            "The licence server is not available, so this key cannot be activated."));
    }
}
