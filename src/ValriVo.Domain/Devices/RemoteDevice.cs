/*
 * Immutable records for a remote machine and its USB peripherals; the policy reads each
 * peripheral's hub flag and connection path when deciding whether it can be shared.
 */
using System.Collections.Generic;

namespace ValriVo.Domain.Devices;

public enum DeviceKind { Desktop, Edge }

/// <summary>
/// Unknown is the default value, and the policy refuses sharing for it.
/// </summary>
public enum UsbConnectionPath { Unknown, BuiltInPort, ExternalHub }

public sealed record RemoteDevice(
    string Id,
    string Name,
    DeviceKind Kind,
    bool Online,
    IReadOnlyList<UsbPeripheral> UsbDevices);

/// <param name="IsHub">扩展坞或 Hub 本身。它不是设备，只是把下面的设备多接了几路。</param>
public sealed record UsbPeripheral(
    string Id,
    string Name,
    string ShareCode,
    bool Shared,
    UsbConnectionPath ConnectionPath,
    bool IsHub = false,
    bool InUse = false,
    string Vid = "",
    string Pid = "",
    string SerialTail = "");
