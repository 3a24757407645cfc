/*
 * Immutable heartbeat payload carrying USB reports; PreferDirect stays null unless the caller
 * supplies it.
 */
using System.Collections.Generic;

namespace ValriVo.Contracts;

public sealed record HeartbeatRequest(string AppVersion, bool InventoryUnavailable, IReadOnlyList<UsbReport> Usb, bool? PreferDirect = null);
