using ValriVo.Contracts;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web.Local;
using ValriVo.Windows.Usb;

namespace ValriVo.Web.Host;

/// <summary>登录后每隔一会儿把这台电脑的 USB 报给服务：服务据此建立和更新共享，并知道这台电脑在线。</summary>
public sealed class HostHeartbeatWorker(
    HostServerClient server,
    IUsbipdCli usbipd,
    IWindowsPnpProvider pnp,
    IUsbDeviceControl control,
    HostUsbIdentityResolver identities,
    LocalSettings settings,
    ILogger<HostHeartbeatWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The do-while loop runs the first beat immediately instead of after 30 seconds.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await BeatAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed beat is logged and the loop waits for the next tick. Only cancellation
                // ends the loop.
                logger.LogInformation("心跳没有送到服务：{Message}", exception.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>一次心跳：没登录就什么也不做。</summary>
    public async Task BeatAsync(CancellationToken cancellationToken)
    {
        if (!server.SignedIn)
        {
            return;
        }

        // If usbipd fails, the beat still goes out, built from an empty state with unavailable
        // set, so the server keeps hearing from this computer.
        IReadOnlyList<UsbipdStateDevice> state = [];
        var unavailable = false;
        try
        {
            state = await usbipd.GetStateAsync(cancellationToken);
        }
        catch (UsbipdCommandException exception)
        {
            unavailable = true;
            logger.LogWarning("读不到 usbipd 的设备列表：{Message}", exception.Message);
        }

        var inventory = HostUsbInventoryBuilder.BuildFromState(state, pnp.ListPresentUsbDevices());
        // DistinctBy keeps the first device of each StableIdentity, so repeats cannot make
        // ToDictionary throw.
        var takenOver = inventory.DistinctBy(device => device.StableIdentity, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(device => device.StableIdentity,
                device => control.GetDriverState(device.StableIdentity) == UsbDriverState.SharedByRemote,
                StringComparer.OrdinalIgnoreCase);
        var reports = await identities.ResolveAllAsync(inventory, takenOver, cancellationToken);
        UsbReport[] usb =
        [
            .. reports.Select(report => new UsbReport(
                report.Device.BusId, report.Device.StableIdentity, report.Device.Vid, report.Device.Pid,
                report.Device.SerialNumber, report.Device.Manufacturer ?? string.Empty, report.Device.Product ?? string.Empty,
                report.Identity.PhysicalIdentityHash ?? string.Empty, report.Identity.Status)),
        ];
        await server.HeartbeatAsync(new HeartbeatRequest(UpdateService.CurrentVersion, unavailable, usb, settings.PreferDirect), cancellationToken);
        logger.LogDebug("心跳已送达，报告 {Count} 只 USB", usb.Length);
    }
}
