/*
 * Contract for reading a personal entitlement through a cancellable asynchronous call.
 */
using ValriVo.Domain.Entitlements;

namespace ValriVo.Application.Devices;

public interface IPersonalEntitlementReader
{
    Task<PersonalEntitlement> GetAsync(CancellationToken cancellationToken);
}
