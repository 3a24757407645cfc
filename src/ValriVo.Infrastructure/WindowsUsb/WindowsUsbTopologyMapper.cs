/*
 * Turns a flat list of Windows PnP device snapshots into USB peripheral records. Map keeps
 * top-level USB devices, drops those already attached over USB/IP and excluded kinds, then works
 * out each device's connection path by walking parent links through an id lookup. Identity and
 * IdOf derive stable, case-insensitive identifiers from the instance id, and the hub and signature
 * checks read compatible-id strings.
 */
using System.Security.Cryptography;
using System.Text;
using ValriVo.Domain.Devices;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

public sealed class WindowsUsbTopologyMapper
{
    public IReadOnlyList<UsbPeripheral> Map(IReadOnlyList<WindowsPnpDeviceSnapshot> snapshots)
    {
        // Duplicate instance ids keep their first snapshot, and blank ids are left out, so parent
        // lookups never hit them.
        var byId = snapshots.Where(item=>!string.IsNullOrWhiteSpace(item.InstanceId)).GroupBy(item=>item.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key, group=>group.First(), StringComparer.OrdinalIgnoreCase);
        var devices=new List<UsbPeripheral>();
        foreach(var item in snapshots)
        {
            // Only whole-device USB ids count; interface entries carrying &MI_ are folded in
            // through their parent's child signatures instead.
            if(!item.InstanceId.StartsWith(@"USB\VID_",StringComparison.OrdinalIgnoreCase) || item.InstanceId.Contains("&MI_",StringComparison.OrdinalIgnoreCase)) continue;
            if(item.UsbIpPort.HasValue) continue;
            // Children's compatible ids are merged so a device is judged by the interfaces under
            // it, not only its own ids.
            var children=snapshots.Where(child=>string.Equals(child.ParentInstanceId,item.InstanceId,StringComparison.OrdinalIgnoreCase)).SelectMany(child=>child.CompatibleIds);
            var signatures=item.CompatibleIds.Concat(children).ToArray();
            var isHub=IsHub(item);
            if(!isHub && IsExcluded(item,signatures)) continue;
            var connection=Classify(item,byId,isHub);
            var (vendor,product,serialTail)=Identity(item.InstanceId);
            devices.Add(new UsbPeripheral(IdOf(item.InstanceId),string.IsNullOrWhiteSpace(item.FriendlyName)?"USB 设备":item.FriendlyName,string.Empty,false,connection,isHub,false,vendor,product,serialTail));
        }
        // Hubs sort first (key 0), then everything by name, ignoring case.
        return devices.OrderBy(item=>!item.IsHub?1:0).ThenBy(item=>item.Name,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// For "USB\VID_046D&amp;PID_C52B\ABC12345" this yields ("046D", "C52B", "2345"); malformed VID
    /// or PID parts give empty strings, and serials of four characters or fewer are returned whole.
    /// </summary>
    public static (string vendorId,string productId,string serialTail) Identity(string instanceId)
    {
        var parts=instanceId.Trim().ToUpperInvariant().Split('\\');
        if(parts.Length<3 || !parts[1].StartsWith("VID_",StringComparison.Ordinal)) return (string.Empty,string.Empty,string.Empty);
        var ids=parts[1].Split('&');
        var vendor=ids[0].Length==8?ids[0][4..]:string.Empty;
        var product=ids.Length>1 && ids[1].StartsWith("PID_",StringComparison.Ordinal) && ids[1].Length==8?ids[1][4..]:string.Empty;
        var serial=parts[^1];
        return(vendor,product,serial.Length>4?serial[^4..]:serial);
    }
    /// <summary>
    /// Trimming and upper-casing first means ids that differ only in case or surrounding spaces get
    /// the same 20-hex-character hash.
    /// </summary>
    public static string IdOf(string instanceId)=>"pnp-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceId.Trim().ToUpperInvariant())))[..20].ToLowerInvariant();
    static UsbConnectionPath Classify(WindowsPnpDeviceSnapshot item,IReadOnlyDictionary<string,WindowsPnpDeviceSnapshot> byId,bool isHub)
    {
        // A hub whose removability is known false falls through to the parent walk like any other
        // device.
        if(isHub)
        {
            if(item.RemovableFromParent==true)return UsbConnectionPath.ExternalHub;
            if(item.RemovableFromParent==null)return UsbConnectionPath.Unknown;
        }
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase){item.InstanceId};var current=item;var passedUnknownHub=false;
        // The walk is capped at 24 levels, and the seen set returns Unknown on a parent cycle.
        for(var depth=0;depth<24;depth++)
        {
            if(string.IsNullOrWhiteSpace(current.ParentInstanceId)||!byId.TryGetValue(current.ParentInstanceId,out var next)||!seen.Add(next.InstanceId))return UsbConnectionPath.Unknown;
            // A root hub reached through a hub of unknown removability cannot prove a built-in
            // port, so it reports Unknown.
            if(IsRootHub(next))return passedUnknownHub?UsbConnectionPath.Unknown:UsbConnectionPath.BuiltInPort;
            if(IsHub(next)){if(next.RemovableFromParent==true)return UsbConnectionPath.ExternalHub;if(next.RemovableFromParent==null)passedUnknownHub=true;}
            current=next;
        }
        return UsbConnectionPath.Unknown;
    }
    public static bool IsHub(WindowsPnpDeviceSnapshot item)=>IsRootHub(item)||HasClass(item.CompatibleIds,"09")||(string.Equals(item.DeviceClass,"USB",StringComparison.OrdinalIgnoreCase)&&item.FriendlyName.Contains("hub",StringComparison.OrdinalIgnoreCase));
    static bool IsRootHub(WindowsPnpDeviceSnapshot item)=>item.InstanceId.StartsWith(@"USB\ROOT_HUB",StringComparison.OrdinalIgnoreCase);
    static bool IsExcluded(WindowsPnpDeviceSnapshot item,IReadOnlyList<string> signatures)
    {
        // Hubs never reach this check, because Map skips it for them.
        if(new[]{"Keyboard","Mouse","Bluetooth"}.Contains(item.DeviceClass,StringComparer.OrdinalIgnoreCase))return true;
        if(signatures.Any(id=>HasUsbSignature(id,"E0","01","01")))return true;
        return signatures.Any(id=>HasUsbSignature(id,"03","01","01")||HasUsbSignature(id,"03","01","02"));
    }
    static bool HasUsbSignature(string id,string cls,string subclass,string protocol)=>HasUsbClass(id,cls)&&id.Contains("&SUBCLASS_"+subclass+"&PROT_"+protocol,StringComparison.OrdinalIgnoreCase);
    static bool HasClass(IEnumerable<string> ids,string cls)=>ids.Any(id=>HasUsbClass(id,cls));
    /// <summary>
    /// Accepts both bare and USB-prefixed class ids, e.g. "CLASS_09" and "USB\CLASS_09".
    /// </summary>
    static bool HasUsbClass(string id,string cls){var value="CLASS_"+cls;return id.StartsWith(value,StringComparison.OrdinalIgnoreCase)||id.StartsWith(@"USB\"+value,StringComparison.OrdinalIgnoreCase);}
}
