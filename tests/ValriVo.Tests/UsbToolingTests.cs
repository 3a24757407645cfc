/*
 * Checks the usbipd and usbip wrappers, UsbKeyTakeover and the read-only probe against the stub
 * tools of the UsbStandIn collection. The tests rely on the stub state holding devices at 1-1 and
 * 1-2 and none at 9-9. Each test undoes the binds it makes, so the initial not-shared state holds
 * whatever order they run in.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Tests.Support;

namespace ValriVo.Tests;

[Collection(UsbStandInCollection.Name)]
public class UsbToolingTests(UsbStandInFixture usb)
{
    private const string Token = "1-1";
    private const string Drive = "1-2";
    private readonly UsbipdCli _usbipd = new();

    /// <summary>
    /// Reads the full usbipd state on every call; Single throws if the bus id is absent.
    /// </summary>
    private async Task<ValriVo.Windows.Usb.UsbipdStateDevice> StateOf(string busId) =>
        (await _usbipd.GetStateAsync(CancellationToken.None)).Single(device => device.BusId == busId);

    [Fact]
    public async Task UsbipdCli_lists_reads_state_binds_and_unbinds()
    {
        var listed = await _usbipd.ListAsync(CancellationToken.None);
        Assert.Contains(listed, device => device is { BusId: Token, Vid: "096E", Pid: "0703", State: "Not shared" });
        Assert.Equal(@"USB\VID_096E&PID_0703\TK2026A001", (await StateOf(Token)).InstanceId);

        // A bind without force leaves IsForced false, which the next line checks.
        await _usbipd.BindAsync(Drive, false, CancellationToken.None);
        Assert.Equal((true, false), ((await StateOf(Drive)).IsBound, (await StateOf(Drive)).IsForced));
        Assert.Contains(await _usbipd.ListAsync(CancellationToken.None), device => device is { BusId: Drive, IsShared: true });
        var probe = await new WindowsUsbIpdReadOnlyProbe(_usbipd).ReadAsync(CancellationToken.None);
        Assert.True(probe.Available);
        Assert.Contains(probe.Devices, device => device is { BusId: Drive, IsBound: true });

        await _usbipd.UnbindAsync(Drive, CancellationToken.None);
        Assert.False((await StateOf(Drive)).IsBound);

        // An unknown bus id fails with code usbipd_failed, and the message names the id.
        var unknown = await Assert.ThrowsAsync<UsbipdCommandException>(() => _usbipd.BindAsync("9-9", true, CancellationToken.None));
        Assert.Equal("usbipd_failed", unknown.Code);
        Assert.Contains("9-9", unknown.Message);
    }

    [Fact]
    public async Task UsbipClientCli_attaches_to_the_usbipd_server_lists_and_detaches()
    {
        var usbip = new UsbipClientCli();
        Assert.True(usbip.Installed);
        // A forced bind; the finally block unbinds it even when an assertion fails.
        await _usbipd.BindAsync(Token, true, CancellationToken.None);
        try
        {
            await usbip.AttachAsync("127.0.0.1", UsbStandInFixture.ServerPort, Token, CancellationToken.None);
            var port = Assert.Single(await usbip.ListAsync(CancellationToken.None));
            Assert.Equal(("127.0.0.1", UsbStandInFixture.ServerPort, Token), (port.RemoteHost, port.RemotePort, port.RemoteBusId));
            // The server side records the client's address once the attach succeeds.
            Assert.Equal("127.0.0.1", (await StateOf(Token)).ClientAddress);

            await usbip.DetachAsync(port.LocalPort, CancellationToken.None);
            Assert.Empty(await usbip.ListAsync(CancellationToken.None));
            // Waits up to 50 × 100 ms = 5 s for the server to notice the detach.
            for (var wait = 0; wait < 50 && (await StateOf(Token)).IsAttached; wait++) await Task.Delay(100);
            Assert.False((await StateOf(Token)).IsAttached);

            // 没交给共享组件的 USB，服务端拒绝导入。
            var refused = await Assert.ThrowsAsync<UsbipdCommandException>(() =>
                usbip.AttachAsync("127.0.0.1", UsbStandInFixture.ServerPort, Drive, CancellationToken.None));
            // The refusal is reported with usbip_failed, the client tool's code, not
            // usbipd_failed.
            Assert.Equal("usbip_failed", refused.Code);
            Assert.Empty(await usbip.ListAsync(CancellationToken.None));
        }
        finally
        {
            await _usbipd.UnbindAsync(Token, CancellationToken.None);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UsbKeyTakeover_gives_the_key_back_after_the_session(bool sharedBefore)
    {
        // When the key was already bound without force, takeover leaves IsForced false; otherwise
        // it binds with force, so the expected pair is (true, !sharedBefore).
        if (sharedBefore) await _usbipd.BindAsync(Token, false, CancellationToken.None);
        var takeover = new UsbKeyTakeover(_usbipd, new UsbKeyTakeoverOptions(), NullLogger<UsbKeyTakeover>.Instance);

        await takeover.TakeOverAsync(Token, CancellationToken.None);
        Assert.Equal((true, !sharedBefore), ((await StateOf(Token)).IsBound, (await StateOf(Token)).IsForced));

        await takeover.GiveBackAsync(Token, CancellationToken.None);
        // 本来就共享着的 USB 保持原样；为会话接管的 USB 回到这台电脑。
        Assert.Equal(sharedBefore, (await StateOf(Token)).IsBound);
        // Unbinds the key that was shared beforehand so later tests start from not shared.
        if (sharedBefore) await _usbipd.UnbindAsync(Token, CancellationToken.None);

        // A bus id with no device gives usbipd_device_missing, unlike the usbipd_failed that
        // BindAsync gives for it.
        var missing = await Assert.ThrowsAsync<UsbipdCommandException>(() => takeover.TakeOverAsync("9-9", CancellationToken.None));
        Assert.Equal("usbipd_device_missing", missing.Code);
    }

    [Fact]
    public async Task Missing_tools_are_reported_as_not_installed()
    {
        // A path under the fixture folder that is never created, given to both wrappers as the
        // place of their tools.
        var missing = Path.Combine(usb.Folder, "not-installed");
        var usbip = new UsbipClientCli(missing);
        Assert.False(usbip.Installed);
        var attach = await Assert.ThrowsAsync<UsbipdCommandException>(() => usbip.AttachAsync("127.0.0.1", 3240, Token, CancellationToken.None));
        Assert.Equal("usbip_not_installed", attach.Code);

        // The probe reports the missing usbipd as unavailable instead of throwing, with the
        // install hint in its message.
        var probe = await new WindowsUsbIpdReadOnlyProbe(new UsbipdCli(missing)).ReadAsync(CancellationToken.None);
        Assert.False(probe.Available);
        Assert.Contains("安装", probe.Message);
    }
}
