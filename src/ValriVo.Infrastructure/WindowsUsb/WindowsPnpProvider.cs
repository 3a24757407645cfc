/*
 * Reads the Windows device tree through cfgmgr32 calls. WindowsPnpProvider snapshots every present
 * node under the USB enumerator: its IDs, names, class, parent and removability, plus its port
 * when it sits behind the usbip-win2 virtual controller. WindowsUsbDeviceControl reports whether a
 * device is held by the sharing tool's stub driver. CfgMgr returns null or an empty list on any
 * failure code, so callers see missing data rather than errors. Off Windows both classes return
 * empty or Unknown without calling native code.
 */
using System.Runtime.InteropServices;
using System.Text;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <summary>系统设备树里眼下插着的 USB 节点。</summary>
public interface IWindowsPnpProvider
{
    IReadOnlyList<WindowsPnpDeviceSnapshot> ListPresentUsbDevices();
}

/// <summary>用 CfgMgr32 读 Windows 设备树；不是 Windows 就什么也没有。</summary>
public sealed class WindowsPnpProvider : IWindowsPnpProvider
{
    public IReadOnlyList<WindowsPnpDeviceSnapshot> ListPresentUsbDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var devices = new List<WindowsPnpDeviceSnapshot>();
        foreach (var instanceId in CfgMgr.PresentIds("USB"))
        {
            // A device that vanished between listing and lookup is skipped.
            if (CfgMgr.Locate(instanceId) is not { } node) continue;
            var parent = CfgMgr.Parent(node);
            // The name falls back from friendly name to device description to an empty string.
            // Removability is null when the capabilities property cannot be read.
            devices.Add(new WindowsPnpDeviceSnapshot(
                instanceId,
                CfgMgr.Strings(node, CfgMgr.HardwareIds),
                CfgMgr.Strings(node, CfgMgr.CompatibleIds),
                CfgMgr.Text(node, CfgMgr.FriendlyName) ?? CfgMgr.Text(node, CfgMgr.DeviceDesc) ?? string.Empty,
                CfgMgr.Text(node, CfgMgr.Manufacturer) ?? string.Empty,
                CfgMgr.Text(node, CfgMgr.Class) ?? string.Empty,
                parent is { } p ? CfgMgr.Id(p) : null,
                UsbIpPort(node),
                CfgMgr.Number(node, CfgMgr.Capabilities) is { } capabilities ? (capabilities & CfgMgr.CapabilityRemovable) != 0 : null));
        }
        return devices;
    }

    /// <summary>节点挂在 usbip-win2 虚拟控制器的根 Hub 上时，它在 Hub 上的口号。</summary>
    private static int? UsbIpPort(uint node)
    {
        var child = node;
        // Each step checks whether the node two levels up is the virtual controller; if so,
        // 'child' is the node plugged into its root hub. Example: interface node, then device,
        // then root hub, then controller returns the device's address, not the interface's.
        while (CfgMgr.Parent(child) is { } hub && CfgMgr.Parent(hub) is { } controller)
        {
            if (CfgMgr.Strings(controller, CfgMgr.HardwareIds).Any(id => id.Contains("USBIP_WIN2", StringComparison.OrdinalIgnoreCase)))
            {
                // A missing Address property gives null.
                return (int?)CfgMgr.Number(child, CfgMgr.Address);
            }
            child = hub;
        }
        return null;
    }
}

/// <summary>一只 USB 眼下由谁的驱动管着。</summary>
public enum UsbDriverState { Unknown, Native, SharedByRemote }

public interface IUsbDeviceControl
{
    UsbDriverState GetDriverState(string instanceId);
}

/// <summary>看一只 USB 是不是被共享组件的驱动（VBoxUSB）接管了。</summary>
public sealed class WindowsUsbDeviceControl : IUsbDeviceControl
{
    public UsbDriverState GetDriverState(string instanceId)
    {
        if (!OperatingSystem.IsWindows()) return UsbDriverState.Unknown;
        if (CfgMgr.Locate(instanceId) is { } node)
        {
            // A present node counts as shared when its driver service matches a stub name in
            // IsStubDriver, and as native otherwise.
            return IsStubDriver(CfgMgr.Text(node, CfgMgr.Service)) ? UsbDriverState.SharedByRemote : UsbDriverState.Native;
        }
        // 共享组件接管后，设备会以它的替身节点 USB\VID_80EE&PID_CAFE\<序列号> 出现。
        var serial = instanceId.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        // Example: instance 'USB\VID_1234&PID_5678\ABC123' gives 'ABC123', and the stub node
        // looked up carries that same last segment; no stub node means Unknown.
        return serial is not null && CfgMgr.Locate($@"USB\VID_80EE&PID_CAFE\{serial}") is { } stub
            && IsStubDriver(CfgMgr.Text(stub, CfgMgr.Service))
            ? UsbDriverState.SharedByRemote
            : UsbDriverState.Unknown;
    }

    private static bool IsStubDriver(string? service) =>
        service is not null && (service.Equals("VBoxUSB", StringComparison.OrdinalIgnoreCase)
            || service.Contains("usbipd", StringComparison.OrdinalIgnoreCase));
}

/// <summary>CfgMgr32 的几个调用，只在 Windows 上用。</summary>
internal static class CfgMgr
{
    public const uint DeviceDesc = 0x01, HardwareIds = 0x02, CompatibleIds = 0x03, Service = 0x05, Class = 0x08,
        Manufacturer = 0x0C, FriendlyName = 0x0D, Capabilities = 0x10, Address = 0x1D;
    public const uint CapabilityRemovable = 0x04;
    private const int Success = 0, BufferSmall = 0x1A;
    private const uint FilterEnumerator = 0x1, FilterPresent = 0x100, MaxDeviceIdLength = 200;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint node, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint node, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint node, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_Registry_PropertyW(uint node, uint property, out uint type, [Out] byte[]? buffer, ref uint length, uint flags);

    public static IReadOnlyList<string> PresentIds(string enumerator)
    {
        // The device list can grow between the size query and the fetch, which then returns the
        // buffer-too-small code. Up to three attempts are made before giving up with an empty
        // list.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (CM_Get_Device_ID_List_SizeW(out var length, enumerator, FilterEnumerator | FilterPresent) != Success) return [];
            var buffer = new char[length];
            var result = CM_Get_Device_ID_ListW(enumerator, buffer, length, FilterEnumerator | FilterPresent);
            // The buffer holds zero-separated IDs followed by an extra zero; splitting and
            // dropping empty entries leaves just the IDs.
            if (result == Success) return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (result != BufferSmall) return [];
        }
        return [];
    }

    public static uint? Locate(string instanceId) => CM_Locate_DevNodeW(out var node, instanceId, 0) == Success ? node : null;

    public static uint? Parent(uint node) => CM_Get_Parent(out var parent, node, 0) == Success ? parent : null;

    public static string? Id(uint node)
    {
        // One extra char leaves room for the terminating zero, and trailing zeros are trimmed from
        // the result.
        var buffer = new char[MaxDeviceIdLength + 1];
        return CM_Get_Device_IDW(node, buffer, (uint)buffer.Length, 0) == Success ? new string(buffer).TrimEnd('\0') : null;
    }

    /// <summary>
    /// Decodes the property as UTF-16: a multi-string yields each entry, a single string one entry,
    /// and an unreadable property none.
    /// </summary>
    public static IReadOnlyList<string> Strings(uint node, uint property) =>
        Read(node, property) is { } bytes ? Encoding.Unicode.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries) : [];

    public static string? Text(uint node, uint property) => Strings(node, property).FirstOrDefault();

    /// <summary>
    /// Values shorter than four bytes give null; the first four bytes are read in machine byte
    /// order.
    /// </summary>
    public static uint? Number(uint node, uint property) => Read(node, property) is { Length: >= 4 } bytes ? BitConverter.ToUInt32(bytes) : null;

    private static byte[]? Read(uint node, uint property)
    {
        uint length = 0;
        // The first call passes no buffer, only to learn the size. Any result other than
        // buffer-too-small, such as a property the node lacks, means there is nothing to read.
        if (CM_Get_DevNode_Registry_PropertyW(node, property, out _, null, ref length, 0) != BufferSmall || length == 0) return null;
        var buffer = new byte[length];
        return CM_Get_DevNode_Registry_PropertyW(node, property, out _, buffer, ref length, 0) == Success ? buffer : null;
    }
}
