using System.Runtime.InteropServices;
using ValriVo.Application.Devices;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <param name="Available">共享组件能读：装好了且回答正常。</param>
/// <param name="Message">给用户看的说明；读不了时写明该怎么做。</param>
public sealed record UsbIpdProbeResult(bool Available, string Message, IReadOnlyList<UsbipdStateDevice> Devices);

/// <summary>只读地看共享组件眼里的 USB，不改动任何设置。</summary>
public sealed class WindowsUsbIpdReadOnlyProbe(IUsbipdCli usbipd)
{
    /// <summary>
    /// Only UsbipdCommandException becomes Available = false with an empty device list. Any other
    /// exception reaches the caller.
    /// </summary>
    public async Task<UsbIpdProbeResult> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var devices = await usbipd.GetStateAsync(cancellationToken);
            return new UsbIpdProbeResult(true, $"共享组件正常，看到 {devices.Count} 只 USB。", devices);
        }
        catch (UsbipdCommandException exception)
        {
            return new UsbIpdProbeResult(false, exception.Message, []);
        }
    }
}

/// <summary>这台 Windows 电脑上的 USB：设备树给出有哪些、插在哪，共享组件给出哪些已共享、正被使用。</summary>
public sealed class WindowsUsbInventorySource(
    IWindowsPnpProvider pnp,
    WindowsUsbTopologyMapper mapper,
    WindowsUsbIpdReadOnlyProbe probe) : ILocalUsbInventory
{
    public async Task<UsbInventorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return UsbInventorySnapshot.Unavailable("unavailable", "只有 Windows 电脑能读取并共享本机 USB，请在 Windows 电脑上打开无界CA。");
        }

        IReadOnlyList<WindowsPnpDeviceSnapshot> nodes;
        try
        {
            // Only interop and native-load failures become an "unavailable" snapshot. Any other
            // exception propagates.
            nodes = pnp.ListPresentUsbDevices();
        }
        catch (Exception exception) when (exception is ExternalException or DllNotFoundException or EntryPointNotFoundException)
        {
            return UsbInventorySnapshot.Unavailable("unavailable", "读取本机 USB 设备失败，请重新插拔 USB 或重启电脑后再试。");
        }

        var usbipd = await probe.ReadAsync(cancellationToken);
        if (!usbipd.Available)
        {
            return UsbInventorySnapshot.Unavailable("unavailable", usbipd.Message);
        }

        // Keys use the same IdOf hash as the mapper so the lookups line up. Instance ids that
        // differ only in case or spacing hash alike, and keeping the first of each group stops
        // ToDictionary from throwing on them.
        var states = usbipd.Devices
            .GroupBy(device => WindowsUsbTopologyMapper.IdOf(device.InstanceId))
            .ToDictionary(group => group.Key, group => group.First());
        // A device with no usbipd entry keeps the mapper's Shared = false and InUse = false.
        var devices = mapper.Map(nodes)
            .Select(device => states.TryGetValue(device.Id, out var state)
                ? device with { Shared = state.IsBound, InUse = state.IsAttached }
                : device)
            .ToArray();
        return new UsbInventorySnapshot(devices, "ready", $"找到 {devices.Length} 个本机 USB 设备。");
    }
}
