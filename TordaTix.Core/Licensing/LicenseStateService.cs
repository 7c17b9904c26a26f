/*
 * Validates a signed license token and caches the result as a snapshot behind a single lock. A
 * token is a JSON envelope whose Base64Url payload is checked against an ECDSA public key before
 * it is parsed, then matched against this device's hash and the pro edition. A temporary license
 * must also be unexpired. When it is loaded from storage, it also needs a runtime record in a
 * second store; the record must match the token's fingerprint, and its last-seen time limits how
 * far the clock may go back. ApplyToken validates and saves a new token, Refresh revalidates the
 * stored one, Clear wipes both stores, and GetCurrent returns the cached snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Licensing;

public sealed class LicenseStateService : ILicenseStateService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// The clock may read up to ten minutes before the last trusted time. With last seen at 12:00,
    /// a clock at 11:55 passes and one at 11:49 fails.
    /// </summary>
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(10);
    private readonly ILicenseTokenStore _tokenStore;
    private readonly ILicenseRuntimeStateStore _runtimeStateStore;
    private readonly IDeviceFingerprintService _deviceFingerprintService;
    private readonly byte[] _publicKeyBytes;
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    private LicenseStateSnapshot _current = LicenseStateSnapshot.Empty;

    public LicenseStateService(
        ILicenseTokenStore tokenStore,
        ILicenseRuntimeStateStore runtimeStateStore,
        IDeviceFingerprintService deviceFingerprintService,
        string publicKeySpkiBase64,
        TimeProvider? timeProvider = null)
    {
        _tokenStore = tokenStore;
        _runtimeStateStore = runtimeStateStore;
        _deviceFingerprintService = deviceFingerprintService;
        // Bad Base64 here throws from the constructor. The decoded bytes are imported again on
        // every signature check.
        _publicKeyBytes = Convert.FromBase64String(publicKeySpkiBase64);
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Validates the stored token at startup and keeps the result only in _current.
        _ = Refresh();
    }

    public LicenseStateSnapshot GetCurrent()
    {
        lock (_sync)
        {
            return _current;
        }
    }

    public LicenseStateSnapshot Refresh()
    {
        lock (_sync)
        {
            // Passing false means a stored temporary token needs its matching runtime record; it
            // is not initialized again here.
            _current = ValidateToken(_tokenStore.Load(), hasStoredToken: true, allowTemporaryInitialization: false);
            return _current;
        }
    }

    public LicenseStateSnapshot ApplyToken(string? serializedToken)
    {
        lock (_sync)
        {
            // Passing true lets a new temporary token pass without a runtime record, because that
            // record is written below only after validation succeeds.
            var snapshot = ValidateToken(serializedToken, hasStoredToken: !string.IsNullOrWhiteSpace(serializedToken), allowTemporaryInitialization: true);
            // An inactive or invalid result replaces the snapshot, but nothing is saved, and the
            // previously stored token stays in the store.
            if (!snapshot.IsProActive)
            {
                _current = snapshot;
                return _current;
            }

            // The token is saved before any runtime state, so if this fails it throws and _current
            // is left unchanged.
            if (!_tokenStore.Save(serializedToken!))
            {
                throw new InvalidOperationException("Unable to persist the license token.");
            }

            if (snapshot.IsTemporary)
            {
                // The first record sets last-seen and updated to the current time and is keyed by
                // the SHA-256 of the exact token string. If saving fails, both stores are wiped so
                // the token is not left stored without its record.
                var runtimeState = BuildRuntimeState(serializedToken!, _timeProvider.GetUtcNow());
                if (!_runtimeStateStore.Save(runtimeState))
                {
                    _tokenStore.Delete();
                    _runtimeStateStore.Delete();
                    throw new InvalidOperationException("Unable to persist the temporary license state.");
                }
            }
            else
            {
                // A permanent token needs no runtime state, so any record left from an earlier
                // temporary token is removed.
                _runtimeStateStore.Delete();
            }

            _current = snapshot;
            return _current;
        }
    }

    public bool Clear()
    {
        lock (_sync)
        {
            var tokenCleared = _tokenStore.Delete();
            // The right side of &= is always evaluated, so the runtime store is deleted even if
            // the token delete failed. The result is true only when both deletes succeed, and the
            // snapshot is reset either way.
            tokenCleared &= _runtimeStateStore.Delete();
            _current = LicenseStateSnapshot.Empty;
            return tokenCleared;
        }
    }

    /// <summary>
    /// Checks run in order: envelope, signature, payload, then device and edition. Any failure,
    /// including any exception from JSON, Base64 or crypto, gives an all-false snapshot that
    /// records only hasStoredToken.
    /// </summary>
    private LicenseStateSnapshot ValidateToken(string? serializedToken, bool hasStoredToken, bool allowTemporaryInitialization)
    {
        if (string.IsNullOrWhiteSpace(serializedToken))
        {
            return LicenseStateSnapshot.Empty;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<SignedLicenseToken>(serializedToken, SerializerOptions);
            if (envelope is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
            {
                return new LicenseStateSnapshot(hasStoredToken, false, false, false, null, null, false, null);
            }

            var payloadBytes = Base64Url.Decode(envelope.Payload);
            var signatureBytes = Base64Url.Decode(envelope.Signature);
            // The signature covers the decoded payload bytes and is verified before they are
            // deserialized.
            if (!VerifySignature(payloadBytes, signatureBytes))
            {
                return new LicenseStateSnapshot(hasStoredToken, false, false, false, null, null, false, null);
            }

            var payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes, SerializerOptions);
            if (payload is null)
            {
                return new LicenseStateSnapshot(hasStoredToken, false, false, false, null, null, false, null);
            }

            var currentDeviceHash = _deviceFingerprintService.GetDeviceHash();
            var isCurrentDeviceMatch = string.Equals(payload.DeviceHash, currentDeviceHash, StringComparison.OrdinalIgnoreCase);
            var isProTokenEdition = string.Equals(payload.Edition, "pro", StringComparison.OrdinalIgnoreCase);
            var isTemporary = IsTemporaryLicense(payload);
            // A wrong device or a non-pro edition still gives a parsed snapshot with payload
            // details, marked inactive and recording whether the device matched.
            if (!isCurrentDeviceMatch || !isProTokenEdition)
            {
                return CreateSnapshot(hasStoredToken, isCurrentDeviceMatch, false, payload, isTemporary);
            }

            if (!isTemporary)
            {
                return CreateSnapshot(hasStoredToken, true, true, payload, false);
            }

            return ValidateTemporaryToken(serializedToken, hasStoredToken, payload, allowTemporaryInitialization);
        }
        catch
        {
            return new LicenseStateSnapshot(hasStoredToken, false, false, false, null, null, false, null);
        }
    }

    private LicenseStateSnapshot ValidateTemporaryToken(
        string serializedToken,
        bool hasStoredToken,
        LicenseTokenPayload payload,
        bool allowTemporaryInitialization)
    {
        // A temporary token without an expiry is treated as inactive.
        if (!payload.ExpiresAtUtc.HasValue)
        {
            return CreateSnapshot(hasStoredToken, true, false, payload, true);
        }

        var nowUtc = _timeProvider.GetUtcNow();
        // Only a time strictly after the expiry fails, so the exact expiry instant still passes.
        if (nowUtc > payload.ExpiresAtUtc.Value)
        {
            return CreateSnapshot(hasStoredToken, true, false, payload, true);
        }

        // During ApplyToken the runtime record does not exist yet, so the stored-state checks
        // below are skipped.
        if (allowTemporaryInitialization)
        {
            return CreateSnapshot(hasStoredToken, true, true, payload, true);
        }

        var runtimeState = _runtimeStateStore.Load();
        var tokenFingerprint = ComputeTokenFingerprint(serializedToken);
        // On revalidation the stored record must belong to this exact token string. A missing or
        // mismatched record leaves the license inactive.
        if (runtimeState is null ||
            !string.Equals(runtimeState.TokenFingerprint, tokenFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return CreateSnapshot(hasStoredToken, true, false, payload, true);
        }

        // Takes the later of last-seen and issue time. For example, issued 09:00 and last seen
        // 14:00 gives 14:00.
        var lastTrustedUtc = runtimeState.LastSeenUtc > payload.IssuedAtUtc
            ? runtimeState.LastSeenUtc
            : payload.IssuedAtUtc;

        if (nowUtc + RollbackTolerance < lastTrustedUtc)
        {
            return CreateSnapshot(hasStoredToken, true, false, payload, true);
        }

        // Last-seen only moves forward. A clock that is behind it but within tolerance keeps the
        // old value and skips the write. A failed save makes this call report the license as
        // inactive.
        var updatedLastSeenUtc = nowUtc > runtimeState.LastSeenUtc ? nowUtc : runtimeState.LastSeenUtc;
        if (updatedLastSeenUtc != runtimeState.LastSeenUtc)
        {
            var updatedState = runtimeState with
            {
                LastSeenUtc = updatedLastSeenUtc,
                UpdatedAtUtc = nowUtc
            };

            if (!_runtimeStateStore.Save(updatedState))
            {
                return CreateSnapshot(hasStoredToken, true, false, payload, true);
            }
        }

        return CreateSnapshot(hasStoredToken, true, true, payload, true);
    }

    private static bool IsTemporaryLicense(LicenseTokenPayload payload)
    {
        return string.Equals(payload.LicenseType, "temporary", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The second flag is always true here, which separates parsed, signed tokens from the
    /// all-false failure snapshots.
    /// </summary>
    private static LicenseStateSnapshot CreateSnapshot(
        bool hasStoredToken,
        bool isCurrentDeviceMatch,
        bool isProActive,
        LicenseTokenPayload payload,
        bool isTemporary)
    {
        return new LicenseStateSnapshot(
            hasStoredToken,
            true,
            isCurrentDeviceMatch,
            isProActive,
            payload.KeyPrefix,
            payload.IssuedAtUtc,
            isTemporary,
            payload.ExpiresAtUtc);
    }

    private LicenseRuntimeState BuildRuntimeState(string serializedToken, DateTimeOffset nowUtc)
    {
        var fingerprint = ComputeTokenFingerprint(serializedToken);
        return new LicenseRuntimeState(fingerprint, nowUtc, nowUtc);
    }

    private static string ComputeTokenFingerprint(string serializedToken)
    {
        var bytes = Encoding.UTF8.GetBytes(serializedToken);
        // Lowercase hex of SHA-256 over the UTF-8 token. The stored fingerprint is compared
        // ignoring case.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private bool VerifySignature(byte[] payloadBytes, byte[] signatureBytes)
    {
        // Creates and disposes a new ECDsa instance per call. It accepts either a fixed-width r||s
        // signature or a DER-encoded one, both over SHA-256.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_publicKeyBytes, out _);
        return ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ||
               ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
