/*
 * Immutable description of one USB device in nine string fields, compared by value.
 */
namespace ValriVo.Contracts;

public sealed record UsbReport(string BusId, string StableIdentity, string Vid, string Pid, string SerialNumber, string Manufacturer, string Product, string IdentityHash, string IdentityStatus);
