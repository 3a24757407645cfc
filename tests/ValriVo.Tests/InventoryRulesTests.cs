/*
 * Checks how PnP snapshots and usbipd output become USB inventories. DeviceCatalogService, through
 * the real WindowsUsbTopologyMapper, decides sharing from where a device is plugged and from the
 * entitlement. Unknown hub removability makes every mapped item's path Unknown.
 * UsbIpdDeviceListParser reads usbipd list text, and HostUsbInventoryBuilder combines usbipd rows
 * or state with PnP records.
 */
using ValriVo.Application.Devices;
using ValriVo.Domain.Entitlements;
using ValriVo.Domain.Policies;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Windows.Usb;

namespace ValriVo.Tests;

public class InventoryRulesTests
{
    /// <summary>
    /// Root is the parent with no parent of its own, and Hub hangs off it.
    /// </summary>
    private const string Root = @"USB\ROOT_HUB30\4&1A2B&0&0";
    private const string Hub = @"USB\VID_05E3&PID_0610\5&2C&0&3";

    /// <summary>
    /// Defaults: not removable, not imported over USB/IP, device class USB.
    /// </summary>
    internal static WindowsPnpDeviceSnapshot Pnp(string id, string? parent, string[]? compatible = null, string name = "USB 设备",
        bool? removable = false, int? usbIpPort = null, string deviceClass = "USB") =>
        new(id, [], compatible ?? [], name, "厂商", deviceClass, parent, usbIpPort, removable);

    private sealed class FixedInventory(IReadOnlyList<WindowsPnpDeviceSnapshot> pnp) : ILocalUsbInventory
    {
        /// <summary>
        /// Maps the fixed PnP list with the real mapper on every call, so services built from the
        /// same list see the same ids.
        /// </summary>
        public Task<UsbInventorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new UsbInventorySnapshot(new WindowsUsbTopologyMapper().Map(pnp), "ready", "已读取"));
    }

    private sealed class Entitlement(PersonalEntitlement value) : IPersonalEntitlementReader
    {
        public Task<PersonalEntitlement> GetAsync(CancellationToken cancellationToken) => Task.FromResult(value);
    }

    [Fact]
    public async Task Catalog_decides_sharing_by_where_the_usb_is_plugged()
    {
        // The list holds a root hub and a token on the root, plus a removable hub with a lock
        // behind it. It also has a device whose parent is missing from the list, a HID boot
        // keyboard, and a token that has a USB/IP port.
        WindowsPnpDeviceSnapshot[] pnp =
        [
            Pnp(Root, null, name: "USB Root Hub"),
            Pnp(@"USB\VID_096E&PID_0703\TK2026A001", Root, name: "证书锁"),
            Pnp(Hub, Root, [@"USB\Class_09&SubClass_00&Prot_00"], "Generic USB Hub", removable: true),
            Pnp(@"USB\VID_1EA8&PID_C001\SN77", Hub, name: "扩展坞上的锁"),
            Pnp(@"USB\VID_2B2C&PID_0001\X1", @"USB\VID_FFFF&PID_0000\GONE", name: "来历不明"),
            Pnp(@"USB\VID_046D&PID_C31C\KB", Root, [@"USB\Class_03&SubClass_01&Prot_01"], "键盘"),
            Pnp(@"USB\VID_096E&PID_0703\REMOTE", Root, name: "别人的锁", usbIpPort: 1),
        ];
        var catalog = new DeviceCatalogService(new FixedInventory(pnp), new Entitlement(PersonalEntitlement.Basic), new PersonalUsbPolicy());

        // ToDictionary throws on duplicate names; every name here is unique.
        var devices = (await catalog.ListLocalUsbDevicesAsync(CancellationToken.None)).ToDictionary(item => item.Name);

        // The root hub, the keyboard and the device with a USB/IP port are left out, while the
        // external hub itself is listed.
        Assert.Equal(["Generic USB Hub", "扩展坞上的锁", "来历不明", "证书锁"], devices.Keys.Order());
        // On the local path with the Basic entitlement the token is shareable, and SerialTail is
        // the last four characters of TK2026A001.
        Assert.True(devices["证书锁"] is { CanShare: true, UpgradeRequired: false, ConnectionPath: "本机 USB 路径", Vid: "096E", Pid: "0703", SerialTail: "A001" });
        // Behind the removable hub, with Basic, the device is not shareable and an upgrade is
        // required.
        Assert.True(devices["扩展坞上的锁"] is { CanShare: false, UpgradeRequired: true, ConnectionPath: "外接 USB Hub" });
        Assert.True(devices["Generic USB Hub"] is { IsHub: true, CanShare: false, UpgradeRequired: false });
        // A missing parent gives the "to be confirmed" path: not shareable, and no upgrade
        // offered.
        Assert.True(devices["来历不明"] is { CanShare: false, UpgradeRequired: false, ConnectionPath: "拓扑待确认" });

        // With PersonalEntitlement(2) the same device behind the hub becomes shareable, looked up
        // by the id from the first catalog.
        var upgraded = new DeviceCatalogService(new FixedInventory(pnp), new Entitlement(new PersonalEntitlement(2)), new PersonalUsbPolicy());
        var onHub = await upgraded.GetUsbDeviceAsync(devices["扩展坞上的锁"].Id, CancellationToken.None);
        Assert.True(onHub is { CanShare: true });
    }

    [Fact]
    public void Unknown_hub_removability_makes_devices_behind_it_unknown()
    {
        WindowsPnpDeviceSnapshot[] pnp =
        [
            Pnp(Root, null),
            Pnp(Hub, Root, [@"USB\Class_09&SubClass_00&Prot_00"], "Hub", removable: null),
            Pnp(@"USB\VID_1EA8&PID_C001\SN77", Hub),
        ];

        // The hub's removability is null here, and every item the mapper returns must come out
        // with an Unknown path.
        var mapped = new WindowsUsbTopologyMapper().Map(pnp);

        Assert.All(mapped, item => Assert.Equal(ValriVo.Domain.Devices.UsbConnectionPath.Unknown, item.ConnectionPath));
    }

    /// <summary>
    /// Three connected rows in three states; the Persisted section has no rows.
    /// </summary>
    private const string UsbipdList = """
        Connected:
        BUSID  VID:PID    DEVICE                                                        STATE
        1-1    096e:0703  USB Key                                                       Not shared
        2-3    1ea8:c001  Smart Card Reader                                             Shared (forced)
        3-1    096e:0703  USB Key                                                       Attached

        Persisted:
        GUID                                  DEVICE
        """;

    [Fact]
    public void Usbipd_list_and_pnp_give_the_host_inventory()
    {
        var listed = UsbIpdDeviceListParser.Parse(UsbipdList);
        WindowsPnpDeviceSnapshot[] pnp =
        [
            Pnp(@"USB\VID_096E&PID_0703\TK2026A001", Root, name: "证书锁"),
            Pnp(@"USB\VID_096E&PID_0703&MI_00\6&ABC&0&0000", @"USB\VID_096E&PID_0703\TK2026A001", [@"USB\Class_0B&SubClass_00&Prot_00"]),
        ];

        Assert.Equal(["Not shared", "Shared (forced)", "Attached"], listed.Select(item => item.State));
        // "Shared (forced)" sets both IsShared and IsForceBound, and the VID comes back
        // upper-cased as 1EA8 from 1ea8.
        Assert.True(listed[1] is { IsShared: true, IsForceBound: true, Vid: "1EA8" });

        // Only the first two rows are used. The MI_00 interface record supplies the 0B class and
        // signature and does not become an item of its own.
        var items = HostUsbInventoryBuilder.Build(listed.Take(2).ToArray(), pnp);

        Assert.Equal(2, items.Count);
        // The first row takes its identity, serial and name from the PnP device with the same VID
        // and PID. Its class comes from the interface's compatible id.
        Assert.True(items[0] is { StableIdentity: @"USB\VID_096E&PID_0703\TK2026A001", SerialNumber: "TK2026A001", HasLikelyUsbSerial: true, Product: "证书锁", DeviceClass: "0B" });
        Assert.Equal(["0B/00/00"], items[0].InterfaceSignatures!);
        // With no PnP match, the identity is built from VID, PID and bus id, and the serial is
        // UNKNOWN.
        Assert.True(items[1] is { StableIdentity: @"USBIPD\VID_1EA8&PID_C001\BUS_2-3", SerialNumber: "UNKNOWN", HasLikelyUsbSerial: false, Product: "Smart Card Reader" });
    }

    [Fact]
    public void Usbipd_state_skips_devices_imported_from_elsewhere_and_keeps_the_remembered_name()
    {
        // The first device has a client address, the second has both flags false, and the third
        // has no bus id.
        UsbipdStateDevice[] state =
        [
            new("1-1", @"USB\VID_096E&PID_0703\TK2026A001", "USB Key", true, true, "10.0.0.9"),
            new("1-2", @"USB\VID_096E&PID_0703\REMOTE", "USB Key", false, false, null),
            new(null, @"USB\VID_1EA8&PID_C001\SN77", "Reader", true, false, null),
        ];
        WindowsPnpDeviceSnapshot[] pnp =
        [
            Pnp(@"USB\VID_096E&PID_0703\TK2026A001", Root, name: "USBIP Shared Device"),
            Pnp(@"USB\VID_096E&PID_0703\REMOTE", Root, usbIpPort: 2),
        ];

        // Only the first device comes back. The third has no bus id, and the second's PnP record
        // carries a USB/IP port. Its product stays the usbipd name, not the PnP name.
        var items = HostUsbInventoryBuilder.BuildFromState(state, pnp);

        var item = Assert.Single(items);
        Assert.True(item is { BusId: "1-1", Product: "USB Key", State: "Attached", SerialNumber: "TK2026A001" });
        // Without a client address, both flags true give "Shared (forced)", and both false give
        // "Not shared".
        Assert.Equal("Shared (forced)", HostUsbInventoryBuilder.StateOf(state[0] with { ClientAddress = null }));
        Assert.Equal("Not shared", HostUsbInventoryBuilder.StateOf(state[1]));
    }
}
