/*
 * Records that pair a USB inventory item with its host identity result: a status, an optional
 * physical identity hash, and aliases that each carry their own hash, status, source and binding
 * evidence.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Principal;
using ValriVo.Windows.Usb;
using ValriVo.Windows.Usb.Identity;

namespace ValriVo.Infrastructure.WindowsUsb;

public sealed record UsbIdentityAlias(
    string PhysicalIdentityHash,
    string IdentityStatus,
    string Source,
    string BindingEvidence);

public sealed record HostUsbIdentity(
    string Status,
    string? PhysicalIdentityHash = null,
    IReadOnlyList<UsbIdentityAlias>? Aliases = null);

public sealed record HostUsbDeviceReport(
    WindowsUsbInventoryItem Device,
    HostUsbIdentity Identity);
