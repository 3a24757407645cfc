/*
 * Lists local USB devices, pairing each peripheral from the inventory snapshot with a share
 * decision from the USB policy, given the user's entitlement. GetInventoryAsync does all the
 * reading and evaluation. The status, list and single-device methods each call it again, so every
 * call re-reads the inventory and entitlement and caches nothing.
 */
using ValriVo.Domain.Devices;
using ValriVo.Domain.Entitlements;
using ValriVo.Domain.Policies;
using System.Linq;

namespace ValriVo.Application.Devices;

public sealed class DeviceCatalogService(
    ILocalUsbInventory inventory,
    IPersonalEntitlementReader entitlements,
    PersonalUsbPolicy usbPolicy) : IDeviceCatalogService
{
    public async Task<DeviceInventoryView> GetInventoryAsync(CancellationToken cancellationToken)
    {
        var snapshot = await inventory.GetSnapshotAsync(cancellationToken);
        // The entitlement is read once per call and reused for every peripheral's policy
        // evaluation.
        var entitlement = await entitlements.GetAsync(cancellationToken);
        var devices = snapshot.Devices.Select(peripheral =>
        {
            // CanShare, UpgradeRequired and the message come from this decision, while Shared is
            // the peripheral's own flag passed through unchanged.
            var decision = usbPolicy.Evaluate(peripheral, entitlement);
            // The connection path becomes a display label, and any value other than the built-in
            // port or external hub falls back to the unconfirmed-topology label.
            return new DeviceListItem(
                peripheral.Id,
                peripheral.Name,
                peripheral.ShareCode,
                peripheral.Shared,
                decision.CanShare,
                decision.UpgradeRequired,
                peripheral.ConnectionPath switch
                {
                    UsbConnectionPath.BuiltInPort => "本机 USB 路径",
                    UsbConnectionPath.ExternalHub => "外接 USB Hub",
                    _ => "拓扑待确认"
                },
                decision.Message,
                peripheral.IsHub,
                peripheral.InUse,
                peripheral.Vid,
                peripheral.Pid,
                peripheral.SerialTail);
        }).ToArray();
        // The count comes from the array itself, so the status count always equals the number of
        // rows returned.
        return new DeviceInventoryView(devices, new UsbInventoryStatus(
            snapshot.Status,
            snapshot.Message,
            devices.Length));
    }

    public async Task<UsbInventoryStatus> GetInventoryStatusAsync(CancellationToken cancellationToken)
        => (await GetInventoryAsync(cancellationToken)).Status;

    public async Task<IReadOnlyList<DeviceListItem>> ListLocalUsbDevicesAsync(CancellationToken cancellationToken)
        => (await GetInventoryAsync(cancellationToken)).Devices;

    public async Task<DeviceDetails?> GetUsbDeviceAsync(string id, CancellationToken cancellationToken)
    {
        // Ids match by ordinal, case-sensitive comparison; with duplicate ids the first row wins,
        // and no match returns null.
        var device = (await ListLocalUsbDevicesAsync(cancellationToken))
            .FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        return device is null
            ? null
            : new DeviceDetails(
                device.Id,
                device.Name,
                device.ShareCode,
                device.Shared,
                device.CanShare,
                device.UpgradeRequired,
                device.ConnectionPath,
                device.UpgradeMessage,
                device.IsHub,
                device.InUse);
    }
}

public sealed record UsbInventorySnapshot(
    IReadOnlyList<UsbPeripheral> Devices,
    string Status,
    string Message)
{
    /// <summary>
    /// An unavailable snapshot has no devices, so the view built from it has an empty list and a
    /// count of 0 but keeps the status and message.
    /// </summary>
    public static UsbInventorySnapshot Unavailable(string status, string message) => new([], status, message);
}
