/*
 * Tests that LicenseStateService never turns Pro on for a token it cannot verify, and that it
 * writes nothing to either store when it refuses one. Each test builds its service over two
 * in-memory fakes and a fake device. Counters on the fakes record every save and delete, so the
 * tests can check what was persisted. Tokens are built by hand as a base64url payload, with or
 * without a signature, inside a small JSON envelope.
 */
using System.Text;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Licensing;
using Xunit;

namespace TordaTix.Tests;

public sealed class LicenseJobTests
{
    /// <summary>
    /// The device hash that FakeDevice reports; a token built with it matches this device, and one
    /// built with "other-device" does not.
    /// </summary>
    private const string DeviceHash = "device-1";

    /// <summary>
    /// Both fakes are shared with the service under test, so the tests can read their counters and
    /// the stored token afterwards.
    /// </summary>
    private readonly FakeTokenStore _tokens = new();
    private readonly FakeRuntimeStateStore _runtimeStates = new();

    /// <summary>
    /// The program gives the service an empty public key, so no token can verify.
    /// </summary>
    private LicenseStateService CreateService() =>
        new(_tokens, _runtimeStates, new FakeDevice(), string.Empty);

    /// <summary>
    /// Base64url without padding: bytes FB FF give "+/8=" in standard base64, which becomes "-_8".
    /// </summary>
    private static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Token(string deviceHash, bool signed)
    {
        // The payload is the license JSON with the device hash spliced in, then base64url-encoded.
        var payload = Encode(Encoding.UTF8.GetBytes(
            $$"""{"keyPrefix":"ABCD","deviceHash":"{{deviceHash}}","edition":"pro","licenseType":"permanent","issuedAtUtc":"2026-01-01T00:00:00Z"}"""));
        // The signed variant carries a signature of 64 bytes all equal to 7, so it has a
        // signature's shape but is forged.
        var signature = signed ? Encode(Enumerable.Repeat((byte)7, 64).ToArray()) : null;
        return signature is null
            ? $$"""{"payload":"{{payload}}"}"""
            : $$"""{"payload":"{{payload}}","signature":"{{signature}}"}""";
    }

    [Fact]
    public void UnsignedForgedAndWrongDeviceTokens_LeaveProOff_AndStoreNothing()
    {
        var service = CreateService();
        // With an empty token store, the service starts at the empty snapshot.
        Assert.Equal(LicenseStateSnapshot.Empty, service.GetCurrent());

        // The inputs are an unsigned token, a forged one, a forged one for another device, and
        // text that is not JSON at all.
        foreach (var token in new[] { Token(DeviceHash, false), Token(DeviceHash, true), Token("other-device", true), "not a token" })
        {
            var snapshot = service.ApplyToken(token);

            // The snapshot still reports a stored token even though it is refused, yet the save
            // counters below stay at zero.
            Assert.True(snapshot.HasStoredToken);
            Assert.False(snapshot.IsTokenValid);
            Assert.False(snapshot.IsProActive);
            Assert.Null(snapshot.KeyPrefix);
            Assert.Equal(snapshot, service.GetCurrent());
        }

        // A blank token resets the state to the empty snapshot, not to the last refused one.
        Assert.Equal(LicenseStateSnapshot.Empty, service.ApplyToken(" "));
        Assert.Equal(0, _tokens.SaveCount);
        Assert.Equal(0, _runtimeStates.SaveCount);
    }

    [Fact]
    public void StoredForgedToken_IsRefusedAtStart_AndClearDeletesBothStores()
    {
        // The forged token is placed in the store before the service is built, so it is read at
        // start.
        _tokens.Token = Token(DeviceHash, true);
        var service = CreateService();

        var current = service.GetCurrent();
        Assert.True(current.HasStoredToken);
        Assert.False(current.IsProActive);
        Assert.Equal(current, service.Refresh());

        Assert.True(service.Clear());
        Assert.Null(_tokens.Token);
        Assert.Equal(1, _runtimeStates.DeleteCount);
        Assert.Equal(LicenseStateSnapshot.Empty, service.GetCurrent());
        // The constructor decodes the public key as base64, so text that is not base64 throws at
        // once.
        Assert.Throws<FormatException>(() => new LicenseStateService(_tokens, _runtimeStates, new FakeDevice(), "not base64!"));
    }

    /// <summary>
    /// In-memory token store; only Save is counted, and Delete just drops the token.
    /// </summary>
    private sealed class FakeTokenStore : ILicenseTokenStore
    {
        public string? Token { get; set; }

        public int SaveCount { get; private set; }

        public string? Load() => Token;

        public bool Save(string serializedToken)
        {
            SaveCount++;
            Token = serializedToken;
            return true;
        }

        public bool Delete()
        {
            Token = null;
            return true;
        }
    }

    /// <summary>
    /// Runtime-state store that never has anything to load and only counts its saves and deletes.
    /// </summary>
    private sealed class FakeRuntimeStateStore : ILicenseRuntimeStateStore
    {
        public int SaveCount { get; private set; }

        public int DeleteCount { get; private set; }

        public LicenseRuntimeState? Load() => null;

        public bool Save(LicenseRuntimeState state)
        {
            SaveCount++;
            return true;
        }

        public bool Delete()
        {
            DeleteCount++;
            return true;
        }
    }

    private sealed class FakeDevice : IDeviceFingerprintService
    {
        public string GetDeviceHash() => DeviceHash;

        public string GetDeviceName() => "test";

        public string GetSystemLanguage() => "en-US";
    }
}
