namespace TordaTix.Abstractions.Models;

/// <summary>
/// The licence as last validated; Empty means no token.
/// </summary>
public sealed record LicenseStateSnapshot(
    bool HasStoredToken,
    bool IsTokenValid,
    bool IsCurrentDeviceMatch,
    bool IsProActive,
    string? KeyPrefix,
    DateTimeOffset? IssuedAtUtc,
    bool IsTemporary,
    DateTimeOffset? ExpiresAtUtc)
{
    public static LicenseStateSnapshot Empty { get; } = new(false, false, false, false, null, null, false, null);
}

/// <summary>
/// The last time a temporary licence was seen in use, kept to notice a clock set back.
/// </summary>
public sealed record LicenseRuntimeState(
    string TokenFingerprint,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string DeviceHash,
    string DeviceName,
    string SystemLanguage);

/// <summary>
/// A granted activation carries the signed token; a refused one carries the reason.
/// </summary>
public sealed record LicenseActivationResult(
    bool IsSuccess,
    string? SerializedToken,
    string? Message);
