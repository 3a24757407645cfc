/*
 * Pairs the device rows with a status whose count matches them.
 */
namespace ValriVo.Application.Devices;

public sealed record DeviceInventoryView(
    IReadOnlyList<DeviceListItem> Devices,
    UsbInventoryStatus Status);
