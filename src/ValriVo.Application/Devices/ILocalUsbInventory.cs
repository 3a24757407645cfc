/*
 * Contract that returns a USB inventory snapshot per cancellable asynchronous call.
 */
namespace ValriVo.Application.Devices;

public interface ILocalUsbInventory
{
    Task<UsbInventorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
}
