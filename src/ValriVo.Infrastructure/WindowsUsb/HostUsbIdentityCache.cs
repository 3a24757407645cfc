/*
 * Keeps, under each device's upper-cased stable identity, the identity conclusion together with
 * the descriptors seen at that time, stored as one JSON object. The constructor loads the file
 * once. Remember changes only memory and sets a dirty flag. Nothing reaches disk until Flush
 * rewrites the whole dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <summary>
/// 记住识别出来的身份结论，连同对应的设备说明，按设备的稳定标识存成 JSON 文件。
/// </summary>
public sealed class HostUsbIdentityCache
{
    public sealed record Entry(
        string? Manufacturer,
        string? Product,
        string? BcdDevice,
        string? DeviceClass,
        IReadOnlyList<string> InterfaceSignatures,
        HostUsbIdentity Identity)
    {
        /// <summary>
        /// Only these five descriptive members are overwritten; the stable identity, bus id and
        /// every other member keep their live values.
        /// </summary>
        public WindowsUsbInventoryItem Apply(WindowsUsbInventoryItem device) =>
            device with
            {
                Manufacturer = Manufacturer,
                Product = Product,
                BcdDevice = BcdDevice,
                DeviceClass = DeviceClass,
                InterfaceSignatures = InterfaceSignatures
            };

        /// <summary>
        /// Compared member by member because record equality would compare the lists by reference;
        /// a null alias list counts the same as an empty one.
        /// </summary>
        public bool Same(Entry other) =>
               Manufacturer == other.Manufacturer &&
               Product == other.Product &&
               BcdDevice == other.BcdDevice &&
               DeviceClass == other.DeviceClass &&
               InterfaceSignatures.SequenceEqual(other.InterfaceSignatures) &&
               Identity.Status == other.Identity.Status &&
               Identity.PhysicalIdentityHash == other.Identity.PhysicalIdentityHash &&
               (Identity.Aliases ?? []).SequenceEqual(other.Identity.Aliases ?? []);
    }

    /// <summary>
    /// Web defaults: camelCase names on write and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public HostUsbIdentityCache(string path)
    {
        _path = path;
        _entries = Load(_path);
    }

    public Entry? Find(string stableIdentity) =>
        _entries.TryGetValue(stableIdentity.ToUpperInvariant(), out var entry) ? entry : null;

    public void Remember(WindowsUsbInventoryItem device, HostUsbIdentity identity)
    {
        var next = new Entry(
            device.Manufacturer,
            device.Product,
            device.BcdDevice,
            device.DeviceClass,
            device.InterfaceSignatures ?? Array.Empty<string>(),
            identity);
        var key = device.StableIdentity.ToUpperInvariant();
        // An unchanged entry leaves the dirty flag alone, so rescanning the same devices causes no
        // file write.
        if (_entries.TryGetValue(key, out var previous) && previous.Same(next))
        {
            return;
        }

        _entries[key] = next;
        _dirty = true;
    }

    public void Flush()
    {
        if (!_dirty || _path is null)
        {
            return;
        }

        // Creates the parent folder so the first write into a new location succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_entries, Json));
        // Cleared only after the write returns; if writing throws, the next Flush tries again.
        _dirty = false;
    }

    private readonly string? _path;
    private readonly Dictionary<string, Entry> _entries;
    private bool _dirty;

    private static Dictionary<string, Entry> Load(string? path)
    {
        // Only a JsonException is swallowed; other read errors propagate out of the constructor.
        try
        {
            if (path is not null && File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), Json);
                if (loaded is not null)
                {
                    // Ordinal keys match because Find and Remember upper-case every key first.
                    return new Dictionary<string, Entry>(loaded, StringComparer.Ordinal);
                }
            }
        }
        catch (JsonException)
        {
            // 缓存读不出来就等于没有，顶多这台锁下次再被完整识别一次，不影响上报
        }

        return new Dictionary<string, Entry>(StringComparer.Ordinal);
    }
}
