/*
 * Returns the basic personal entitlement on every call as an already completed task, and ignores
 * the cancellation token.
 */
using ValriVo.Application.Devices;
using ValriVo.Domain.Entitlements;

namespace ValriVo.Infrastructure.Devices;

/// <summary>个人版的基础权益：只能共享插在本机 USB 口上的设备。</summary>
public sealed class BasicPersonalEntitlementReader : IPersonalEntitlementReader
{
    public Task<PersonalEntitlement> GetAsync(CancellationToken cancellationToken) => Task.FromResult(PersonalEntitlement.Basic);
}
