/*
 * Defines four records passed between the USB listing, the device tree reader and the sharing
 * tool's state output: an inventory item per listed device, its interface descriptors, a device
 * tree node snapshot, and one device from the state output.
 */
namespace ValriVo.Windows.Usb;

/// <summary>共享组件列出的一只 USB，连同系统设备树里读到的说明。</summary>
/// <param name="State">共享组件报的状态，如 "Not shared"、"Shared"、"Attached"。</param>
public sealed record WindowsUsbInventoryItem(
    string BusId,
    string StableIdentity,
    string Vid,
    string Pid,
    string SerialNumber,
    string? Manufacturer,
    string? Product,
    string State,
    bool HasLikelyUsbSerial,
    string? BcdDevice,
    string? DeviceClass,
    IReadOnlyList<string>? InterfaceSignatures,
    IReadOnlyList<WindowsUsbInterfaceDescriptor>? Interfaces);

public sealed record WindowsUsbInterfaceDescriptor(int InterfaceNumber, string Class, string SubClass, string Protocol)
{
    /// <summary>
    /// Produces the 'class/subclass/protocol' form, for example '0B/00/00'.
    /// </summary>
    public string Signature => $"{Class}/{SubClass}/{Protocol}";
}

/// <summary>系统设备树里的一个 USB 节点。</summary>
/// <param name="UsbIpPort">这个节点挂在 USB/IP 虚拟控制器的第几个口上；不是远程接进来的就是 null。</param>
public sealed record WindowsPnpDeviceSnapshot(
    string InstanceId,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    string FriendlyName,
    string Manufacturer,
    string DeviceClass,
    string? ParentInstanceId,
    int? UsbIpPort,
    bool? RemovableFromParent)
{
    /// <summary>这台设备是从别的电脑通过 USB/IP 接进来的：它不是本机自己的 USB，不能再共享出去。</summary>
    public bool IsUsbIpAttached => UsbIpPort.HasValue;
}

/// <summary><c>usbipd state</c> 里的一只设备。</summary>
public sealed record UsbipdStateDevice(
    string? BusId,
    string InstanceId,
    string? Description,
    bool IsBound,
    bool IsForced,
    string? ClientAddress)
{
    /// <summary>
    /// A device counts as attached whenever the state output names a client address; being bound
    /// alone does not make it attached.
    /// </summary>
    public bool IsAttached => ClientAddress is not null;
}
