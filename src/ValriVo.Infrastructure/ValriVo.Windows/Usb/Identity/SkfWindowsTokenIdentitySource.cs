/*
 * Reads hardware token serial numbers for one USB device by loading native SKF middleware
 * libraries and querying them, then returns them as identity candidates ranked by confidence.
 * DiscoverAsync takes two paths. First it tries each configured module binding whose VID/PID (and
 * optional instance id) matches the device. Then, when auto-discovery is on and auto binding is
 * allowed, it queries every discovered SKF module and accepts a serial only if exactly one
 * distinct serial turns up. Both paths call ReadDeviceSerials, which loads the library, enumerates
 * devices, and connects, reads info and disconnects per device before freeing everything.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ValriVo.Windows.Usb.Identity;

public sealed class SkfWindowsTokenIdentitySource : IWindowsTokenIdentitySource
{
    private readonly WindowsTokenIdentityOptions options;
    /// <summary>
    /// Used only on the auto-discovery path, to list installed middleware modules.
    /// </summary>
    private readonly IWindowsTokenMiddlewareDiscovery middlewareDiscovery;

    public SkfWindowsTokenIdentitySource(WindowsTokenIdentityOptions options, IWindowsTokenMiddlewareDiscovery middlewareDiscovery)
    {
        this.options = options;
        this.middlewareDiscovery = middlewareDiscovery;
    }

    /// <summary>
    /// Each SKF call is checked against this value, and any other status is treated as failure.
    /// </summary>
    private const uint SarOk = 0;

    /// <summary>
    /// Does all its work synchronously and returns an already-completed task; on non-Windows hosts
    /// it returns an empty list.
    /// </summary>
    public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(WindowsUsbInventoryItem usbDevice, IReadOnlyList<WindowsUsbInventoryItem> currentInventory, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(Array.Empty<WindowsTokenIdentityCandidate>());
        }

        List<WindowsTokenIdentityCandidate> candidates = [];
        // Counts inventory entries sharing this VID/PID, case-insensitively. For example, two
        // identical tokens plugged in give 2, so non-explicit bindings cannot tell which one a
        // serial belongs to.
        int matchingUsbDevices = currentInventory.Count(item =>
            string.Equals(item.Vid, usbDevice.Vid, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Pid, usbDevice.Pid, StringComparison.OrdinalIgnoreCase));
        // Binding VID/PID are trimmed and uppercased before comparison; the instance filter
        // applies only when InstanceIdContains is non-blank.
        foreach (SkfModuleBindingOptions binding in options.SkfModules.Where(binding =>
                     string.Equals(NormalizeHex(binding.Vid), usbDevice.Vid, StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(NormalizeHex(binding.Pid), usbDevice.Pid, StringComparison.OrdinalIgnoreCase) &&
                     (string.IsNullOrWhiteSpace(binding.InstanceIdContains) || MatchesExplicitInstanceBinding(usbDevice.StableIdentity, binding.InstanceIdContains))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                bool explicitBinding = !string.IsNullOrWhiteSpace(binding.InstanceIdContains);
                // Without an instance binding, exactly one USB device with this VID/PID must be
                // present; otherwise the binding is skipped.
                if (!explicitBinding && matchingUsbDevices != 1)
                {
                    continue;
                }

                // A rejected path throws here, and the catch below traces it and moves on to the
                // next binding.
                string modulePath = WindowsTokenModuleTrust.ValidateTrustedModulePath(binding.ModulePath);
                IReadOnlyList<SkfDeviceInfo> deviceInfos = ReadDeviceSerials(modulePath);
                // ReadDeviceSerials already drops unusable serials, so a non-explicit binding
                // needs the module to report exactly one readable device; explicit bindings accept
                // every device the module reports.
                if (!explicitBinding && deviceInfos.Count != 1)
                {
                    continue;
                }
                foreach (SkfDeviceInfo deviceInfo in deviceInfos.Where(device => IsUsableSerial(device.SerialNumber)))
                {
                    // Explicit instance bindings get confidence 100, and single-device inferences
                    // get 90.
                    candidates.Add(new WindowsTokenIdentityCandidate(
                        "VendorProviderIdentity",
                        deviceInfo.SerialNumber,
                        explicitBinding ? $"skf-configured-instance:{binding.InstanceIdContains}" : "skf-configured-single-usb-single-device",
                        explicitBinding ? 100 : 90,
                        Path.GetFileName(modulePath)));
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failing binding (bad path, missing export, load error) is only traced so the
                // remaining bindings still run; cancellation is excluded and propagates.
                WindowsTokenIdentityTrace.Note($"  {binding.ModulePath}：出错 {exception.GetType().Name} {exception.Message}");
            }
        }

        // Traces why the vendor modules are not queried when auto-discovery is on but the device
        // fails CanBindAutomatically.
        if (options.AutoDiscovery.Enabled && !WindowsTokenIdentityAutoBinding.CanBindAutomatically(usbDevice, currentInventory))
        {
            WindowsTokenIdentityTrace.Note("  没有去问厂商程序：这只 USB 不像证书锁，或者同时插着不止一只像证书锁的 USB，对不上是哪一只");
        }

        if (options.AutoDiscovery.Enabled && WindowsTokenIdentityAutoBinding.CanBindAutomatically(usbDevice, currentInventory))
        {
            List<(SkfDeviceInfo DeviceInfo, WindowsTokenMiddlewareModule Module)> discoveredSerials = [];
            // Only SKF-kind modules are queried here.
            WindowsTokenMiddlewareModule[] modules = middlewareDiscovery.Discover(cancellationToken).Where(module => module.Kind == WindowsTokenMiddlewareKind.Skf).ToArray();
            if (modules.Length == 0)
            {
                WindowsTokenIdentityTrace.Note("  这台电脑上没找到这一类厂商程序");
            }
            foreach (WindowsTokenMiddlewareModule module in modules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Traces modules whose bitness differs from this process; ReadDeviceSerials
                    // would otherwise return an empty list for them silently.
                    if (!NativeModuleArchitecture.IsCompatibleWithCurrentProcess(module.ModulePath))
                    {
                        WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：位数和本程序不一样，用不了");
                        continue;
                    }
                    IReadOnlyList<SkfDeviceInfo> infos = ReadDeviceSerials(module.ModulePath);
                    // Serials are masked before tracing.
                    WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：读到序列号的有 {infos.Count} 只" + string.Concat(infos.Select(device => $"（{device.DeviceName} 序列号={WindowsTokenIdentityTrace.Mask(device.SerialNumber)}）")));
                    discoveredSerials.AddRange(infos.Where(device => IsUsableSerial(device.SerialNumber)).Select(device => (device, module)));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：出错 {exception.GetType().Name} {exception.Message}");
                }
            }

            (SkfDeviceInfo DeviceInfo, WindowsTokenMiddlewareModule Module)[] uniqueSerials = discoveredSerials.GroupBy(item => item.DeviceInfo.SerialNumber, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
            // Grouping by serial, case-insensitively, keeps the first module that reported each
            // serial, so one token seen through two modules counts once. For example, modules A
            // and B both reporting AB12CD34 gives 1 serial, while A reporting X and B reporting Y
            // gives 2, and neither is used.
            if (uniqueSerials.Length > 1)
            {
                WindowsTokenIdentityTrace.Note($"  厂商程序报了 {uniqueSerials.Length} 个不同的序列号，对不上是哪一只，不采用");
            }
            // Exactly one distinct serial yields a 90-confidence candidate, and zero yields
            // nothing.
            if (uniqueSerials.Length == 1)
                candidates.Add(new WindowsTokenIdentityCandidate(
                    "VendorProviderIdentity",
                    uniqueSerials[0].DeviceInfo.SerialNumber,
                    $"skf-auto:{uniqueSerials[0].Module.DiscoveryEvidence}:single-token-usb-single-skf-device",
                    90,
                    Path.GetFileName(uniqueSerials[0].Module.ModulePath)));
        }

        // Deduplicates on Source|IdentityValue, keeps the highest confidence in each group, and
        // sorts descending. For example, the same serial found at 100 (explicit) and at 90 (auto)
        // leaves one candidate at 100.
        return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(candidates.GroupBy(candidate => candidate.Source + "|" + candidate.IdentityValue, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(candidate => candidate.Confidence).First()).OrderByDescending(candidate => candidate.Confidence).ToArray());
    }

    /// <summary>
    /// Uses the two-call SKF enumeration: the first call asks for the required size, and the second
    /// fills a buffer of that size.
    /// </summary>
    private static IReadOnlyList<SkfDeviceInfo> ReadDeviceSerials(string modulePath)
    {
        if (!NativeModuleArchitecture.IsCompatibleWithCurrentProcess(modulePath))
        {
            return Array.Empty<SkfDeviceInfo>();
        }
        nint handle = NativeLibrary.Load(modulePath);
        try
        {
            // All four exports are resolved before any call; a missing one throws, and the outer
            // finally still frees the library.
            SkfEnumDev enumDev = GetDelegate<SkfEnumDev>(handle, "SKF_EnumDev");
            SkfConnectDev connectDev = GetDelegate<SkfConnectDev>(handle, "SKF_ConnectDev");
            SkfGetDevInfo getDevInfo = GetDelegate<SkfGetDevInfo>(handle, "SKF_GetDevInfo");
            SkfDisconnectDev disconnectDev = GetDelegate<SkfDisconnectDev>(handle, "SKF_DisConnectDev");

            uint size = 0;
            // A size of 1 or less means an empty name list, and sizes above 65536 are refused to
            // bound the allocation. For example, a list of A and B needs 5 bytes: A, NUL, B, NUL,
            // NUL.
            if (enumDev(1, nint.Zero, ref size) != SarOk || size <= 1 || size > 65536)
            {
                return Array.Empty<SkfDeviceInfo>();
            }
            nint list = Marshal.AllocHGlobal(checked((int)size));
            try
            {
                // The second call may update size, and the updated value bounds the parse below.
                if (enumDev(1, list, ref size) != SarOk)
                {
                    return Array.Empty<SkfDeviceInfo>();
                }
                IReadOnlyList<string> names = ReadAnsiMultiString(list, checked((int)size));
                List<SkfDeviceInfo> values = [];
                // At most 128 device names are visited.
                foreach (string name in names.Take(128))
                {
                    // A failed connect or null handle skips the name, and no disconnect is
                    // attempted for it.
                    if (connectDev(name, out nint device) != SarOk || device == nint.Zero)
                    {
                        continue;
                    }
                    try
                    {
                        // The arrays are preallocated at their SizeConst lengths so that passing
                        // the struct by ref has matching buffers.
                        SkfDevInfo info = SkfDevInfo.Create();
                        if (getDevInfo(device, ref info) != SarOk)
                        {
                            // Continuing here still runs the finally below, so the device is
                            // disconnected.
                            continue;
                        }

                        // The 32 serial bytes are decoded as ASCII, stripped of NUL and whitespace
                        // padding, and uppercased.
                        string serial = NormalizeText(info.SerialNumber);
                        if (IsUsableSerial(serial))
                        {
                            values.Add(new SkfDeviceInfo(name, serial));
                        }
                    }
                    finally
                    {
                        // Disconnect errors are swallowed so one device cannot stop the loop or
                        // skip freeing the library.
                        try { disconnectDev(device); } catch { }
                    }
                }
                return values;
            }
            finally { Marshal.FreeHGlobal(list); }
        }
        finally { NativeLibrary.Free(handle); }
    }

    /// <summary>
    /// Parses a list of NUL-terminated ANSI strings ended by an empty string. For example,
    /// DEV1\0DEV2\0\0 with size 11 reads DEV1 (offset 0 to 4), then DEV2 (offset 5 to 9), then
    /// stops because offset 10 is not below 10.
    /// </summary>
    private static IReadOnlyList<string> ReadAnsiMultiString(nint buffer, int size)
    {
        List<string> values = [];
        int offset = 0;
        while (offset < size - 1)
        {
            int end = offset;
            // The scan is capped at size, so a final unterminated string is read up to the buffer
            // end.
            while (end < size && Marshal.ReadByte(buffer, end) != 0) { end++; }
            // An empty string marks the list end.
            if (end == offset) { break; }
            string? value = Marshal.PtrToStringAnsi(nint.Add(buffer, offset), end - offset);
            if (!string.IsNullOrWhiteSpace(value)) { values.Add(value); }
            offset = end + 1;
        }
        return values;
    }

    private static T GetDelegate<T>(nint handle, string name) where T : Delegate
    {
        // GetExport throws if the symbol is absent.
        return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));
    }

    private static string NormalizeText(byte[] bytes)
    {
        // A null array yields an empty string, which IsUsableSerial then rejects.
        return bytes == null ? string.Empty : Encoding.ASCII.GetString(bytes).Trim('\0', ' ', '\r', '\n', '\t').ToUpperInvariant();
    }

    /// <summary>
    /// Rejects blank values, lengths outside 4 to 128, values made only of 0, F, f, space or hyphen
    /// (for example FFFF-FFFF), and values with fewer than four letters or digits. For example,
    /// 00AB passes.
    /// </summary>
    private static bool IsUsableSerial(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 4 or > 128)
        {
            return false;
        }
        if (value.All(character => character is '0' or 'F' or 'f' or ' ' or '-'))
        {
            return false;
        }
        return value.Count(char.IsLetterOrDigit) >= 4;
    }

    /// <summary>
    /// Needs at least 8 normalized characters and then matches on full equality, equality with the
    /// last backslash segment, or, when the configured value contains a backslash, a suffix of the
    /// identity. For example, USB\VID_1234&amp;PID_5678\ABCDEF12 matches abcdef12 through its last
    /// segment.
    /// </summary>
    private static bool MatchesExplicitInstanceBinding(string stableIdentity, string configuredValue)
    {
        string identity = NormalizeInstanceId(stableIdentity);
        string configured = NormalizeInstanceId(configuredValue);
        if (configured.Length < 8)
        {
            return false;
        }
        if (string.Equals(identity, configured, StringComparison.Ordinal))
        {
            return true;
        }
        string suffix = identity.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        return string.Equals(suffix, configured, StringComparison.Ordinal) ||
               (configured.Contains('\\') && identity.EndsWith(configured, StringComparison.Ordinal));
    }

    private static string NormalizeInstanceId(string value)
    {
        // Null becomes empty, and forward slashes become backslashes so either separator can be
        // configured.
        return (value ?? string.Empty).Trim().Replace('/', '\\').ToUpperInvariant();
    }

    private static string NormalizeHex(string value) => value?.Trim().ToUpperInvariant() ?? string.Empty;

    private sealed record SkfDeviceInfo(string DeviceName, string SerialNumber);

    /// <summary>
    /// These use the Winapi calling convention; the device name is marshaled as an ANSI string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
    private delegate uint SkfConnectDev([MarshalAs(UnmanagedType.LPStr)] string name, out nint deviceHandle);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint SkfDisconnectDev(nint deviceHandle);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint SkfEnumDev(int present, nint nameList, ref uint size);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint SkfGetDevInfo(nint deviceHandle, ref SkfDevInfo deviceInfo);

    /// <summary>
    /// Field order and array sizes set the native layout; any change shifts SerialNumber to a
    /// different offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct SkfDevInfo
    {
        public SkfVersion Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Manufacturer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Issuer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] SerialNumber;
        public SkfVersion HardwareVersion;
        public SkfVersion FirmwareVersion;
        public uint AlgSymCap;
        public uint AlgAsymCap;
        public uint AlgHashCap;
        public uint DevAuthAlgId;
        public uint TotalSpace;
        public uint FreeSpace;
        public uint MaxEccBufferSize;
        public uint MaxBufferSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Reserved;

        public static SkfDevInfo Create() => new()
        {
            Manufacturer = new byte[64],
            Issuer = new byte[64],
            Label = new byte[32],
            SerialNumber = new byte[32],
            Reserved = new byte[64],
        };
    }

    /// <summary>
    /// Holds a major and minor version as two sequential bytes.
    /// </summary>
    private struct SkfVersion
    {
        public byte Major;
        public byte Minor;
    }
}
