/*
 * Contract for listing owned remote devices as a read-only list.
 */
using ValriVo.Domain.Devices;

namespace ValriVo.Application.Devices;

public interface IDeviceRepository
{
    Task<IReadOnlyList<RemoteDevice>> ListOwnedDevicesAsync(CancellationToken cancellationToken);
}
