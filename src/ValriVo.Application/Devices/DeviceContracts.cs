/*
 * Holds the device row shapes. The list row carries Vid, Pid and serial tail, which the details
 * record leaves out, and omitted optional fields default to false or empty.
 */
namespace ValriVo.Application.Devices;

public sealed record DeviceListItem(
    string Id,
    string Name,
    string ShareCode,
    bool Shared,
    bool CanShare,
    bool UpgradeRequired,
    string ConnectionPath,
    string UpgradeMessage,
    bool IsHub = false,
    bool InUse = false,
    string Vid = "",
    string Pid = "",
    string SerialTail = "");

public sealed record DeviceDetails(
    string Id,
    string Name,
    string ShareCode,
    bool Shared,
    bool CanShare,
    bool UpgradeRequired,
    string ConnectionPath,
    string UpgradeMessage,
    bool IsHub = false,
    bool InUse = false);
