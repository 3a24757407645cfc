/*
 * Contract for reading device inventory, its status, local USB devices, and one device by id.
 */
namespace ValriVo.Application.Devices;

public interface IDeviceCatalogService
{
    Task<DeviceInventoryView> GetInventoryAsync(CancellationToken cancellationToken);
    Task<UsbInventoryStatus> GetInventoryStatusAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<DeviceListItem>> ListLocalUsbDevicesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The result is nullable, so callers must handle a missing device.
    /// </summary>
    Task<DeviceDetails?> GetUsbDeviceAsync(string id, CancellationToken cancellationToken);
}
