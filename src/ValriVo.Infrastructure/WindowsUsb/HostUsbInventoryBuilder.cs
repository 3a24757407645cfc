/*
 * Builds the host's USB inventory by joining usbipd device lists with Windows PnP device
 * snapshots. BuildSnapshots parses PnP instance IDs into per-device records and folds interface
 * (MI_xx) entries into their parent's interface list. Build and BuildFromState both consume those
 * parent records: Build pairs usbipd entries with them by VID/PID and description, BuildFromState
 * by exact instance ID. Both drop devices whose PnP entry is marked USB/IP-attached and fill
 * missing details with fallbacks such as "Unknown" or "USB vid:pid".
 */
using System.Text.RegularExpressions;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

public static partial class HostUsbInventoryBuilder
{
    public static IReadOnlyList<WindowsUsbInventoryItem> Build(IReadOnlyList<UsbIpdDevice> usbipd, IReadOnlyList<WindowsPnpDeviceSnapshot> pnp)
    {
        // Only parent records come back from BuildSnapshots, so per-interface PnP entries are
        // never candidates here.
        var snapshots = BuildSnapshots(pnp);
        // IDs are trimmed but not upper-cased; the case-insensitive comparer still lets them match
        // the upper-cased snapshot IDs.
        var attached = pnp.Where(d => d.IsUsbIpAttached).Select(d => d.InstanceId.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<WindowsUsbInventoryItem>();
        foreach (var d in usbipd)
        {
            // Entries without a bus ID are left out of the inventory entirely.
            if (string.IsNullOrWhiteSpace(d.BusId)) continue;
            var vid = d.Vid.ToUpperInvariant();
            var pid = d.Pid.ToUpperInvariant();
            var candidates = snapshots.Where(item => item.Vid.Equals(vid, StringComparison.OrdinalIgnoreCase)
                    && item.Pid.Equals(pid, StringComparison.OrdinalIgnoreCase)).ToArray();
            var match = SelectCandidate(candidates, d.Description);
            // The attached filter applies only when a snapshot was chosen; an unmatched usbipd
            // device is always listed.
            if (match is not null && attached.Contains(match.InstanceId)) continue;
            // With no match an ID is synthesized, e.g. bus "1-4", VID "046d", PID "c52b" gives
            // USBIPD\VID_046D&PID_C52B\BUS_1-4.
            var instanceId = match?.InstanceId ?? $"USBIPD\\VID_{vid}&PID_{pid}\\BUS_{d.BusId.ToUpperInvariant()}";
            // The synthesized ID carries no serial, so "UNKNOWN" is used, which IsLikelyUsbSerial
            // then rejects.
            var serial = match is null ? "UNKNOWN" : ExtractSerial(match.InstanceId);
            items.Add(new WindowsUsbInventoryItem(
                d.BusId,
                instanceId,
                vid,
                pid,
                serial,
                string.IsNullOrWhiteSpace(match?.Manufacturer) ? "Unknown" : match.Manufacturer,
                DisplayName(match?.Name, d.Description) ?? $"USB {vid}:{pid}",
                d.State,
                IsLikelyUsbSerial(serial),
                match?.BcdDevice ?? string.Empty,
                match?.DeviceClass ?? string.Empty,
                match?.InterfaceSignatures ?? [],
                match?.Interfaces ?? []));
        }
        return items;
    }

    /// <summary>
    /// Picks one snapshot for a usbipd entry or returns null when the choice is ambiguous.
    /// </summary>
    private static PnpSnapshot? SelectCandidate(
        IReadOnlyList<PnpSnapshot> candidates,
        string description)
    {
        // A single VID/PID candidate is taken without looking at the description.
        if (candidates.Count == 1) return candidates[0];
        if (candidates.Count == 0) return null;

        var normalized = (description ?? string.Empty).Trim();
        // With several candidates and a blank description, there is nothing to break the tie.
        if (normalized.Length == 0) return null;

        // Containment is tested both ways, so "Mouse" matches a candidate named "USB Mouse" and
        // vice versa; a candidate whose Name is empty also counts, since every string contains the
        // empty string.
        var matches = candidates.Where(item =>
            item.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(item.Name, StringComparison.OrdinalIgnoreCase)).ToArray();

        // Zero or several description matches both yield null, e.g. two identical VID/PID adapters
        // with the same name.
        return matches.Length == 1 ? matches[0] : null;
    }

    public static IReadOnlyList<WindowsUsbInventoryItem> BuildFromState(
        IReadOnlyList<UsbipdStateDevice> usbipd,
        IReadOnlyList<WindowsPnpDeviceSnapshot> pnp)
    {
        // Keys are the upper-cased parent instance IDs; ToDictionary throws if two PnP devices
        // produce the same ID.
        var snapshots = BuildSnapshots(pnp).ToDictionary(item => item.InstanceId, StringComparer.OrdinalIgnoreCase);
        var attached = pnp.Where(device => device.IsUsbIpAttached).Select(device => device.InstanceId.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<WindowsUsbInventoryItem>();
        foreach (var device in usbipd)
        {
            if (string.IsNullOrWhiteSpace(device.BusId)) continue;
            // Upper-casing matches the form BuildSnapshots stores, so the dictionary lookup below
            // hits.
            var instanceId = device.InstanceId.Trim().ToUpperInvariant();
            if (attached.Contains(instanceId)) continue;
            var match = VidPidRegex().Match(instanceId);
            // Devices whose instance ID lacks VID_xxxx and PID_xxxx are skipped rather than given
            // placeholder values.
            if (!match.Success) continue;
            var vid = match.Groups["vid"].Value.ToUpperInvariant();
            var pid = match.Groups["pid"].Value.ToUpperInvariant();
            var serial = ExtractSerial(instanceId);
            // A missing snapshot leaves it null, and the fallbacks below take over.
            snapshots.TryGetValue(instanceId, out var snapshot);
            items.Add(new WindowsUsbInventoryItem(
                device.BusId,
                instanceId,
                vid,
                pid,
                serial,
                string.IsNullOrWhiteSpace(snapshot?.Manufacturer) ? "Unknown" : snapshot.Manufacturer,
                DisplayName(snapshot?.Name, device.Description) ?? $"USB {vid}:{pid}",
                StateOf(device),
                IsLikelyUsbSerial(serial),
                snapshot?.BcdDevice ?? string.Empty,
                snapshot?.DeviceClass ?? string.Empty,
                snapshot?.InterfaceSignatures ?? [],
                snapshot?.Interfaces ?? []));
        }
        return items;
    }

    /// <summary>
    /// Prefers the system name, ignoring blank values and the generic "USBIP Shared Device" label.
    /// E.g. ("USBIP Shared Device", " Keyboard ") gives "Keyboard"; if both are unusable it returns
    /// null and callers fall back to "USB vid:pid".
    /// </summary>
    public static string? DisplayName(string? systemName, string? rememberedName)
    {
        var system = string.IsNullOrWhiteSpace(systemName) || IsSharingComponentName(systemName) ? null : systemName.Trim();
        var remembered = string.IsNullOrWhiteSpace(rememberedName) || IsSharingComponentName(rememberedName) ? null : rememberedName.Trim();
        return IsSharingComponentName(systemName) ? remembered : system ?? remembered;
    }

    private static bool IsSharingComponentName(string? name)
    {
        return string.Equals(name?.Trim(), "USBIP Shared Device", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Attached wins over everything, then unbound, so an attached device reports "Attached"
    /// regardless of its forced flag.
    /// </summary>
    public static string StateOf(UsbipdStateDevice device)
    {
        if (device.IsAttached) return "Attached";
        if (!device.IsBound) return "Not shared";
        return device.IsForced ? "Shared (forced)" : "Shared";
    }

    /// <summary>
    /// InterfaceNumber is set only for MI_xx entries; ParentId links those to the parent record
    /// whose Interfaces they fill.
    /// </summary>
    internal sealed record PnpSnapshot(
        string InstanceId,
        string Vid,
        string Pid,
        string Name,
        string Manufacturer,
        string BcdDevice,
        string DeviceClass,
        IReadOnlyList<string> InterfaceSignatures,
        string? ParentId,
        int? InterfaceNumber,
        IReadOnlyList<WindowsUsbInterfaceDescriptor> Interfaces);

    /// <summary>
    /// Runs in two passes: the first parses every device with a VID/PID, the second keeps only the
    /// records without an interface number and attaches their child interfaces.
    /// </summary>
    internal static IReadOnlyList<PnpSnapshot> BuildSnapshots(IReadOnlyList<WindowsPnpDeviceSnapshot> devices)
    {
        var snapshots = new List<PnpSnapshot>();
        foreach (var device in devices)
        {
            var instanceId = device.InstanceId.Trim().ToUpperInvariant();
            var idMatch = VidPidRegex().Match(instanceId);
            if (!idMatch.Success) continue;
            // The first hardware ID carrying REV_xxxx supplies the revision; none gives an empty
            // string.
            var revision = device.HardwareIds.Select(value => RevisionRegex().Match(value)).Where(value => value.Success)
                .Select(value => value.Groups["revision"].Value.ToUpperInvariant())
                .FirstOrDefault() ?? string.Empty;
            // Compatible IDs become "CC/SS/PP" strings, e.g. Class_03&SubClass_01&Prot_02 gives
            // "03/01/02", deduplicated and sorted so the first one decides DeviceClass.
            var signatures = device.CompatibleIds
                .Select(value => InterfaceClassRegex().Match(value))
                .Where(value => value.Success)
                .Select(value => $"{value.Groups["class"].Value}/{value.Groups["subclass"].Value}/{value.Groups["protocol"].Value}".ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // The MI_ number is hex, so "&MI_0A" yields interface 10.
            var interfaceMatch = InterfaceNumberRegex().Match(instanceId);
            snapshots.Add(new PnpSnapshot(
                instanceId,
                idMatch.Groups["vid"].Value.ToUpperInvariant(),
                idMatch.Groups["pid"].Value.ToUpperInvariant(),
                device.FriendlyName,
                device.Manufacturer,
                revision,
                signatures.FirstOrDefault()?.Split('/')[0] ?? device.DeviceClass,
                signatures,
                device.ParentInstanceId?.Trim().ToUpperInvariant(),
                interfaceMatch.Success ? Convert.ToInt32(interfaceMatch.Groups["number"].Value, 16) : null,
                []));
        }

        var enriched = new List<PnpSnapshot>();
        // Interface records serve only as input here; they are not returned themselves.
        foreach (var parent in snapshots.Where(item => !item.InterfaceNumber.HasValue))
        {
            // Gathers each child interface's signatures as descriptors, keeping one per interface
            // number (the one whose Signature sorts first), ordered by number.
            var interfaces = snapshots
                .Where(item => item.InterfaceNumber.HasValue && string.Equals(item.ParentId, parent.InstanceId, StringComparison.OrdinalIgnoreCase))
                .SelectMany(item => item.InterfaceSignatures
                    .Select(signature => signature.Split('/'))
                    .Where(parts => parts.Length == 3)
                    .Select(parts => new WindowsUsbInterfaceDescriptor(item.InterfaceNumber!.Value, parts[0], parts[1], parts[2])))
                .GroupBy(item => item.InterfaceNumber)
                .Select(group => group.OrderBy(item => item.Signature, StringComparer.Ordinal).First())
                .OrderBy(item => item.InterfaceNumber)
                .ToArray();
            // When children exist, their signatures replace the parent's own compatible-ID
            // signatures and DeviceClass is recomputed from them.
            var signatures = interfaces.Length == 0
                ? parent.InterfaceSignatures
                : interfaces.Select(item => item.Signature).Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal).ToArray();
            enriched.Add(parent with
            {
                DeviceClass = signatures.FirstOrDefault()?.Split('/')[0] ?? parent.DeviceClass,
                InterfaceSignatures = signatures,
                Interfaces = interfaces
            });
        }
        return enriched;
    }

    /// <summary>
    /// Takes the last non-empty backslash segment, capped at 128 characters, e.g.
    /// USB\VID_1234&amp;PID_5678\ABC123 gives "ABC123".
    /// </summary>
    private static string ExtractSerial(string instanceId)
    {
        var last = instanceId.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(last) ? "UNKNOWN" : last[..Math.Min(last.Length, 128)];
    }

    /// <summary>
    /// A segment containing '&amp;' or '#', such as "6&amp;1A2B3C&amp;0&amp;2", is not treated as a
    /// serial.
    /// </summary>
    private static bool IsLikelyUsbSerial(string value) => !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains('&') &&
        !value.Contains('#');

    /// <summary>
    /// The ".*" allows any text between the VID and PID parts; the pattern is case-sensitive, so
    /// callers upper-case IDs first.
    /// </summary>
    [GeneratedRegex(@"VID_(?<vid>[0-9A-Fa-f]{4}).*PID_(?<pid>[0-9A-Fa-f]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex VidPidRegex();
    /// <summary>
    /// Case-sensitive, and hardware IDs are matched as given, so only an upper-case "REV_" prefix
    /// is found.
    /// </summary>
    [GeneratedRegex(@"REV_(?<revision>[0-9A-Fa-f]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex RevisionRegex();
    [GeneratedRegex(@"Class_(?<class>[0-9A-Fa-f]{2})&SubClass_(?<subclass>[0-9A-Fa-f]{2})&Prot_(?<protocol>[0-9A-Fa-f]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InterfaceClassRegex();
    /// <summary>
    /// The trailing group requires the two hex digits to end at a backslash, an ampersand or the
    /// end of the ID.
    /// </summary>
    [GeneratedRegex(@"&MI_(?<number>[0-9A-Fa-f]{2})(?:\\|&|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InterfaceNumberRegex();
}
