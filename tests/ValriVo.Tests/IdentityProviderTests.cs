/*
 * Builds HostUsbIdentityResolver with the four Windows token identity sources and expects, on a
 * test machine where discovery finds no middleware, a fallback to the USB serial that is also
 * written to the cache. A second test checks that CompositeWindowsTokenIdentityProvider
 * concatenates candidates in source order. A source that throws is traced and skipped, but a
 * cancellation is passed on.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Windows.Usb;
using ValriVo.Windows.Usb.Identity;
using Xunit;

namespace ValriVo.Tests;

public sealed class IdentityProviderTests
{
    /// <summary>
    /// One inventory item whose serial AB12CD34 appears both in its instance id and in the serial
    /// field.
    /// </summary>
    private static readonly WindowsUsbInventoryItem Token = new(
        "1-2", @"USB\VID_096E&PID_0703\AB12CD34", "096E", "0703", "AB12CD34", "飞天", "ePass", "Not shared",
        true, "0100", "0B", ["0B/00/00"], null);

    [Fact]
    public async Task Resolver_as_the_program_builds_it_falls_back_to_the_usb_serial()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var options = new WindowsTokenIdentityOptions();
            var discovery = new WindowsTokenMiddlewareDiscovery(NullLogger<WindowsTokenMiddlewareDiscovery>.Instance);
            var cache = new HostUsbIdentityCache(Path.Combine(folder, "host-usb-identity.json"));
            var resolver = new HostUsbIdentityResolver(
                new CompositeWindowsTokenIdentityProvider(
                [
                    new WinSCardWindowsTokenIdentitySource(),
                    new Pkcs11WindowsTokenIdentitySource(options, discovery),
                    new SkfWindowsTokenIdentitySource(options, discovery),
                    new WindowsCertificateProviderIdentitySource(),
                ]),
                cache,
                NullLogger<HostUsbIdentityResolver>.Instance);

            // One device in gives exactly one report. The empty dictionary marks no device
            // specially.
            var report = Assert.Single(await resolver.ResolveAllAsync([Token], new Dictionary<string, bool>(), CancellationToken.None));

            Assert.Equal("StandardUsbSerial", report.Identity.Status);
            // The expected hash is built from the USB_SERIAL kind with the device's VID, PID and
            // serial.
            Assert.Equal(UsbIdentityFingerprint.BuildPhysicalIdentityHash("USB_SERIAL", "096E", "0703", "AB12CD34"),
                report.Identity.PhysicalIdentityHash);
            // The resolved identity is cached under the device's StableIdentity.
            Assert.Equal(report.Identity, cache.Find(Token.StableIdentity)?.Identity);
            // Discovery finds no middleware modules here, which is why only the USB serial is
            // left.
            Assert.Empty(discovery.Discover(CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Composite_keeps_other_sources_when_one_throws_but_not_when_cancelled()
    {
        var lines = new List<string>();
        // Collects trace lines into the list until the trace is disposed.
        using var trace = WindowsTokenIdentityTrace.Begin(lines);
        var provider = new CompositeWindowsTokenIdentityProvider(
        [
            new Source(() => [new("Pkcs11TokenSerial", "T1", "single", 90, "a.dll")]),
            new Source(() => throw new InvalidOperationException("模块坏了")),
            new Source(() => [new("VendorProviderIdentity", "T2", null, 90, "b.dll")]),
        ]);

        var found = await provider.DiscoverAsync(Token, [Token], CancellationToken.None);

        // T1 and T2 keep their source order, and the throwing middle source adds nothing.
        Assert.Equal(["T1", "T2"], found.Select(candidate => candidate.IdentityValue));
        Assert.Contains(lines, line => line.Contains("出错") && line.Contains("模块坏了"));
        // A source that throws OperationCanceledException makes the whole discovery throw it,
        // instead of being skipped.
        await Assert.ThrowsAsync<OperationCanceledException>(() => new CompositeWindowsTokenIdentityProvider(
            [new Source(() => throw new OperationCanceledException())]).DiscoverAsync(Token, [Token], CancellationToken.None));
    }

    private sealed class Source(Func<IReadOnlyList<WindowsTokenIdentityCandidate>> answer) : IWindowsTokenIdentitySource
    {
        /// <summary>
        /// answer() runs inside DiscoverAsync itself, so a throwing lambda throws synchronously
        /// before any Task exists. The composite must catch that case too.
        /// </summary>
        public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
            WindowsUsbInventoryItem usbDevice, IReadOnlyList<WindowsUsbInventoryItem> currentInventory, CancellationToken cancellationToken) =>
            Task.FromResult(answer());
    }
}
