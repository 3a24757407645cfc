/*
 * Drives HostUsbIdentityResolver with a fake provider that returns fixed candidates. It checks
 * which candidate wins and which become aliases, and that conflicts or no evidence give no hash.
 * It also checks that a remembered identity survives a renamed device and a fresh resolver on the
 * same cache folder. WindowsTokenIdentityAutoBinding is checked for how it classifies devices by
 * interface signature.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Windows.Usb;
using ValriVo.Windows.Usb.Identity;

namespace ValriVo.Tests;

public class IdentityRulesTests
{
    private sealed class Provider(params WindowsTokenIdentityCandidate[] candidates) : IWindowsTokenIdentityProvider
    {
        /// <summary>
        /// Counts DiscoverAsync calls, so a test can prove that the answer came from the cache.
        /// </summary>
        public int Calls;

        public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(WindowsUsbInventoryItem usbDevice,
            IReadOnlyList<WindowsUsbInventoryItem> currentInventory, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(candidates);
        }
    }

    /// <summary>
    /// The serial "UNKNOWN" makes the likely-serial flag false. Every other serial sets it true,
    /// and the default interface signature is 0B/00/00.
    /// </summary>
    internal static WindowsUsbInventoryItem Token(string serial = "TK2026A001", string[]? signatures = null) =>
        new("1-1", $@"USB\VID_096E&PID_0703\{serial}", "096E", "0703", serial, "Feitian", "证书锁", "Not shared",
            serial != "UNKNOWN", "0100", "0B", signatures ?? ["0B/00/00"], []);

    /// <summary>
    /// Resolvers built on the same folder share one cache file.
    /// </summary>
    private static HostUsbIdentityResolver Resolver(Provider provider, string folder) =>
        new(provider, new HostUsbIdentityCache(Path.Combine(folder, "host-usb-identity.json")), NullLogger<HostUsbIdentityResolver>.Instance);

    private static string Folder() => Directory.CreateTempSubdirectory("valrivo-identity-").FullName;

    [Fact]
    public async Task Provider_serial_wins_and_the_usb_serial_becomes_an_alias()
    {
        // Scores 90, 100 and 50: WinSCardIdentity wins with 100. The PKCS#11 value is trimmed and
        // upper-cased to AB12CD34 for its alias, the USB serial becomes a second alias, and the
        // 50-score vendor value is absent from the aliases.
        var resolver = Resolver(new Provider(
            new("Pkcs11TokenSerial", " ab12cd34 ", "single-usb-single-token", 90, "mod.dll"),
            new("WinSCardIdentity", "77665544", "winscard-reader-pnp-exact", 100, "reader"),
            new("VendorProviderIdentity", "LOW", "x", 50, null)), Folder());

        var identity = await resolver.ResolveAsync(Token(), [Token()], CancellationToken.None);

        Assert.Equal("WinSCardIdentity", identity.Status);
        Assert.Equal(UsbIdentityFingerprint.BuildPhysicalIdentityHash("WINDOWS_PROVIDER:WinSCardIdentity", "096E", "0703", "77665544"), identity.PhysicalIdentityHash);
        Assert.Equal(["Pkcs11TokenSerial", "StandardUsbSerial"], identity.Aliases!.Select(alias => alias.IdentityStatus));
        Assert.Equal(UsbIdentityFingerprint.BuildPhysicalIdentityHash("WINDOWS_PROVIDER:Pkcs11TokenSerial", "096E", "0703", "AB12CD34"), identity.Aliases![0].PhysicalIdentityHash);
    }

    [Fact]
    public async Task Two_values_from_one_source_are_a_conflict_and_nothing_is_unknown()
    {
        // Two different values from the same source give Conflict with no hash.
        var conflict = await Resolver(new Provider(
            new("Pkcs11TokenSerial", "AAAA1111", null, 90, null),
            new("Pkcs11TokenSerial", "BBBB2222", null, 90, null)), Folder()).ResolveAsync(Token(), [Token()], CancellationToken.None);
        // No candidates and no likely USB serial give Unknown, with no serial fallback.
        var unknown = await Resolver(new Provider(), Folder()).ResolveAsync(Token("UNKNOWN"), [], CancellationToken.None);

        Assert.True(conflict is { Status: "Conflict", PhysicalIdentityHash: null });
        Assert.True(unknown is { Status: "Unknown", PhysicalIdentityHash: null });
    }

    [Fact]
    public async Task A_taken_over_key_keeps_the_identity_remembered_before_and_after_a_restart()
    {
        var folder = Folder();
        var device = Token();
        // The first pass, with no provider candidates, falls back to the USB serial and stores it
        // in the folder's cache.
        var first = await Resolver(new Provider(), folder).ResolveAllAsync([device], new Dictionary<string, bool>(), CancellationToken.None);

        var provider = new Provider();
        // The same device is shown again renamed and with no interface signatures, to a fresh
        // resolver on the same folder, with its StableIdentity flagged true.
        var sharedName = device with { Product = "USBIP Shared Device", InterfaceSignatures = [] };
        var again = await Resolver(provider, folder).ResolveAllAsync([sharedName],
            new Dictionary<string, bool> { [device.StableIdentity] = true }, CancellationToken.None);

        // The remembered identity and product name come back, and the provider is never called.
        Assert.Equal("StandardUsbSerial", first.Single().Identity.Status);
        Assert.Equal(first.Single().Identity, again.Single().Identity);
        Assert.Equal("证书锁", again.Single().Device.Product);
        Assert.Equal(0, provider.Calls);
    }

    [Theory]
    [InlineData(new[] { "0B/00/00" }, true, true)]
    [InlineData(new[] { "03/00/00" }, true, true)]
    [InlineData(new[] { "08/06/50" }, true, false)]
    [InlineData(new[] { "03/01/01" }, false, false)]
    [InlineData(new[] { "09/00/00" }, false, false)]
    public void Which_usb_looks_like_a_certificate_token(string[] signatures, bool exposed, bool token)
    {
        var device = Token(signatures: signatures);

        Assert.Equal(exposed, WindowsTokenIdentityAutoBinding.ShouldExposeToValriVo(device));
        Assert.Equal(token, WindowsTokenIdentityAutoBinding.IsPotentialTokenUsbDevice(device));
        // Automatic binding needs the device to be token-like and the only token-like one: a
        // non-token neighbour still allows it, but a second token-like device blocks it.
        Assert.Equal(token, WindowsTokenIdentityAutoBinding.CanBindAutomatically(device, [device, Token("OTHER01", ["08/06/50"])]));
        Assert.False(WindowsTokenIdentityAutoBinding.CanBindAutomatically(device, [device, Token("OTHER02")]));
    }
}
