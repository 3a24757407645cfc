/*
 * Positional record pairing a status code and message with a device count.
 */
namespace ValriVo.Application.Devices;

public sealed record UsbInventoryStatus(string Code, string Message, int DeviceCount);
