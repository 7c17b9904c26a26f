namespace TordaTix.Core.Licensing;

/// <summary>
/// The serialised licence: a base64url payload and its base64url signature.
/// </summary>
internal sealed record SignedLicenseToken(string? Payload, string? Signature);

/// <summary>
/// The signed claims of a licence.
/// </summary>
internal sealed record LicenseTokenPayload(
    string? KeyPrefix,
    string? DeviceHash,
    string? Edition,
    string? LicenseType,
    DateTimeOffset? IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc);
