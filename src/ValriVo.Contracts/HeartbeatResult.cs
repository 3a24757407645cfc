/*
 * Immutable heartbeat reply holding a single DateTimeOffset, AcceptedAt, compared by value.
 */
using System;

namespace ValriVo.Contracts;

public sealed record HeartbeatResult(DateTimeOffset AcceptedAt);
