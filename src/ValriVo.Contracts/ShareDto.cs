/*
 * Immutable share snapshot where ActiveSessionId may be null and DeviceId defaults to Guid.Empty
 * when callers omit it.
 */
using System;

namespace ValriVo.Contracts;

public sealed record ShareDto(Guid Id, string ShareCode, string DisplayName,
    bool RequiresName, string Manufacturer, string Product, string Vid, string Pid,
    string SerialNumberMasked, bool IsOnline, bool ShareEnabled, bool HasPassword,
    Guid? ActiveSessionId, DateTimeOffset LastSeenAt, Guid DeviceId = default);
