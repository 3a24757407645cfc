/*
 * Finds PKCS#11 token serial numbers that can identify a given USB device and returns them as
 * ranked identity candidates. DiscoverAsync first tries module bindings from options whose VID/PID
 * (and optional instance fragment) match the device. If auto discovery is enabled and
 * WindowsTokenIdentityAutoBinding allows it, it then tries PKCS#11 modules found by the middleware
 * discovery. Each module is loaded natively by ReadTokenSerials, queried for the tokens present,
 * and unloaded. The candidates are filtered for usable serials, reduced to one per source and
 * value, and sorted by confidence; failures in a single module become trace notes rather than
 * exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValriVo.Windows.Usb.Identity;

public sealed class Pkcs11WindowsTokenIdentitySource : IWindowsTokenIdentitySource
{
    private WindowsTokenIdentityOptions _options;
    private IWindowsTokenMiddlewareDiscovery _middlewareDiscovery;
    /// <summary>
    /// PKCS#11 return code for success; EnsureOk treats any other value as failure.
    /// </summary>
    private const uint CkrOk = 0x00000000;
    /// <summary>
    /// C_Initialize may return this when the module is already initialized in the process;
    /// ReadTokenSerials accepts it as success.
    /// </summary>
    private const uint CkrCryptokiAlreadyInitialized = 0x00000191;

    public Pkcs11WindowsTokenIdentitySource(WindowsTokenIdentityOptions options, IWindowsTokenMiddlewareDiscovery middlewareDiscovery)
    {
        _options = options;
        _middlewareDiscovery = middlewareDiscovery;
    }

    /// <summary>
    /// Returns an empty list off Windows. Explicit instance bindings score 100, and inferred
    /// single-device, single-token matches score 90.
    /// </summary>
    public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(WindowsUsbInventoryItem usbDevice, IReadOnlyList<WindowsUsbInventoryItem> currentInventory, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(Array.Empty<WindowsTokenIdentityCandidate>());
        }

        // Binding VID/PID are trimmed and upper-cased, and the comparison ignores case. A binding
        // with an instance fragment must also match the device's StableIdentity.
        var configured = _options.Pkcs11Modules
            .Where(binding => string.Equals(NormalizeHex(binding.Vid), usbDevice.Vid, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(NormalizeHex(binding.Pid), usbDevice.Pid, StringComparison.OrdinalIgnoreCase) &&
                              (string.IsNullOrWhiteSpace(binding.InstanceIdContains) ||
                               MatchesExplicitInstanceBinding(usbDevice.StableIdentity, binding.InstanceIdContains)))
            .ToArray();
        // Counts devices in the inventory with the same VID/PID, this device included, so a bare
        // VID/PID binding can tell whether it points at exactly one device.
        var sameVidPidCount = currentInventory.Count(item => string.Equals(item.Vid, usbDevice.Vid, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Pid, usbDevice.Pid, StringComparison.OrdinalIgnoreCase));
        var candidates = new List<WindowsTokenIdentityCandidate>();
        foreach (var binding in configured)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var hasExplicitInstanceBinding = !string.IsNullOrWhiteSpace(binding.InstanceIdContains);
                // Without an instance fragment the binding cannot tell identical devices apart. It
                // is used only when exactly one such device is plugged in.
                if (!hasExplicitInstanceBinding && sameVidPidCount != 1)
                {
                    continue;
                }

                // The path returned by WindowsTokenModuleTrust.ValidateTrustedModulePath is the
                // one loaded and the one whose file name is recorded as evidence.
                var modulePath = WindowsTokenModuleTrust.ValidateTrustedModulePath(binding.ModulePath);
                var serials = ReadTokenSerials(modulePath);
                // Without an instance fragment, a module reporting zero or several tokens is
                // skipped. An unmatched architecture also yields zero tokens.
                if (!hasExplicitInstanceBinding && serials.Count != 1)
                {
                    continue;
                }

                foreach (var serial in serials)
                {
                    if (!string.IsNullOrWhiteSpace(serial.SerialNumber))
                    {
                        candidates.Add(new WindowsTokenIdentityCandidate(
                            "Pkcs11TokenSerial",
                            serial.SerialNumber,
                            hasExplicitInstanceBinding
                                ? $"instance:{binding.InstanceIdContains}"
                                : "single-usb-single-token",
                            hasExplicitInstanceBinding ? 100 : 90,
                            Path.GetFileName(modulePath)));
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                WindowsTokenIdentityTrace.Note($"  {binding.ModulePath}：出错 {exception.GetType().Name} {exception.Message}");
            }
        }

        // Automatic discovery runs only when the auto-binding rules accept this device and
        // inventory. Otherwise a trace note explains why it was skipped.
        if (_options.AutoDiscovery.Enabled && !WindowsTokenIdentityAutoBinding.CanBindAutomatically(usbDevice, currentInventory))
        {
            WindowsTokenIdentityTrace.Note("  没有去问厂商程序：这只 USB 不像证书锁，或者同时插着不止一只像证书锁的 USB，对不上是哪一只");
        }
        else if (_options.AutoDiscovery.Enabled)
        {
            var discoveredCandidates = new List<(Pkcs11TokenInfo Token, WindowsTokenMiddlewareModule Module)>();
            var modules = _middlewareDiscovery.Discover(cancellationToken).Where(module => module.Kind == WindowsTokenMiddlewareKind.Pkcs11).ToArray();
            if (modules.Length == 0)
            {
                WindowsTokenIdentityTrace.Note("  这台电脑上没找到这一类厂商程序");
            }

            foreach (var module in modules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Architecture is checked here as well so a mismatch gets its own trace note.
                    // ReadTokenSerials would otherwise just return nothing.
                    if (!NativeModuleArchitecture.IsCompatibleWithCurrentProcess(module.ModulePath))
                    {
                        WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：位数和本程序不一样，用不了");
                        continue;
                    }

                    var serials = ReadTokenSerials(module.ModulePath);
                    WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：看到 {serials.Count} 只{string.Concat(serials.Select(token => $"（型号={token.Model} 序列号={WindowsTokenIdentityTrace.Mask(token.SerialNumber)}）"))}");
                    // Tokens whose serial fails IsUsableSerial are dropped before deciding whether
                    // the result is unambiguous.
                    discoveredCandidates.AddRange(serials.Where(token => IsUsableSerial(token.SerialNumber)).Select(token => (token, module)));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    WindowsTokenIdentityTrace.Note($"  {module.ModulePath}：出错 {exception.GetType().Name} {exception.Message}");
                }
            }

            // The same token seen through several modules counts once: serials are grouped
            // case-insensitively and the first module is kept.
            var distinctSerials = discoveredCandidates
                .GroupBy(item => item.Token.SerialNumber, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            if (distinctSerials.Length > 1)
            {
                WindowsTokenIdentityTrace.Note($"  厂商程序报了 {distinctSerials.Length} 个不同的序列号，对不上是哪一只，不采用");
            }

            // Only a single distinct serial across all modules is accepted. Two different serials
            // are ambiguous, so no auto candidate is added.
            if (distinctSerials.Length == 1)
            {
                candidates.Add(new WindowsTokenIdentityCandidate("Pkcs11TokenSerial", distinctSerials[0].Token.SerialNumber, "pkcs11-auto:" + distinctSerials[0].Module.DiscoveryEvidence + ":single-token-usb-single-token", 90, Path.GetFileName(distinctSerials[0].Module.ModulePath)));
            }
        }

        // Duplicates are collapsed by Source and IdentityValue, keeping the highest confidence.
        // For example, a serial found by an explicit binding (100) and by auto discovery (90) is
        // returned once, with 100.
        return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(candidates.Where(candidate => IsUsableSerial(candidate.IdentityValue)).GroupBy(candidate => candidate.Source + "|" + candidate.IdentityValue, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(candidate => candidate.Confidence).First()).OrderByDescending(candidate => candidate.Confidence).ToArray());
    }

    /// <summary>
    /// Matching succeeds on equality, on the last backslash-separated segment, or, when the
    /// configured value contains a backslash, on a suffix. For example, "12345678" matches
    /// "USB\VID_X&amp;PID_Y\12345678" by its leaf. Configured values shorter than 8 characters
    /// after normalizing never match.
    /// </summary>
    private static bool MatchesExplicitInstanceBinding(string stableIdentity, string configuredValue)
    {
        var stable = NormalizeInstanceId(stableIdentity);
        var configured = NormalizeInstanceId(configuredValue);
        if (configured.Length < 8)
        {
            return false;
        }

        if (string.Equals(stable, configured, StringComparison.Ordinal))
        {
            return true;
        }

        var stableLeafMatches = string.Equals(stable.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty, configured, StringComparison.Ordinal);
        var legacyFullIdMatches = configured.Contains('\\') && stable.EndsWith(configured, StringComparison.Ordinal);
        return stableLeafMatches || legacyFullIdMatches;
    }

    /// <summary>
    /// Null becomes empty. Forward slashes become backslashes and the result is upper-cased, so
    /// "usb/abc" and "USB\ABC" compare equal.
    /// </summary>
    private static string NormalizeInstanceId(string value)
    {
        return (value ?? string.Empty).Trim().Replace('/', '\\').ToUpperInvariant();
    }

    /// <summary>
    /// Loads the module, lists the slots with a token present, and reads each token's info, then
    /// finalizes and frees the library even on error. An incompatible architecture returns an empty
    /// list without loading.
    /// </summary>
    private static IReadOnlyList<Pkcs11TokenInfo> ReadTokenSerials(string modulePath)
    {
        if (!NativeModuleArchitecture.IsCompatibleWithCurrentProcess(modulePath))
        {
            return Array.Empty<Pkcs11TokenInfo>();
        }

        var handle = NativeLibrary.Load(modulePath);
        CInitialize? initialize = null;
        CFinalize? finalize = null;
        try
        {
            initialize = GetDelegate<CInitialize>(handle, "C_Initialize");
            finalize = GetDelegate<CFinalize>(handle, "C_Finalize");
            var getSlotList = GetDelegate<CGetSlotList>(handle, "C_GetSlotList");
            var getTokenInfo = GetDelegate<CGetTokenInfo>(handle, "C_GetTokenInfo");
            var rv = initialize(nint.Zero);
            if (rv != CkrOk && rv != CkrCryptokiAlreadyInitialized)
            {
                throw new InvalidOperationException($"PKCS#11 C_Initialize failed: 0x{rv:X8}");
            }

            uint count = 0;
            // The first call passes a null buffer to get only the slot count. The second call
            // fills the buffer. A first argument of 1 asks for slots with a token present.
            EnsureOk(getSlotList(1, nint.Zero, ref count), "C_GetSlotList(count)");
            // Zero slots, or more than 128, returns an empty list instead of allocating.
            if (count == 0 || count > 128)
            {
                return Array.Empty<Pkcs11TokenInfo>();
            }

            var slotList = Marshal.AllocHGlobal(checked((int)(count * sizeof(uint))));
            try
            {
                EnsureOk(getSlotList(1, slotList, ref count), "C_GetSlotList");
                var results = new List<Pkcs11TokenInfo>();
                for (var index = 0; index < count; index++)
                {
                    var slotId = (uint)Marshal.ReadInt32(slotList, index * sizeof(uint));
                    var info = CkTokenInfo.Create();
                    // A slot whose C_GetTokenInfo fails is skipped rather than failing the whole
                    // module.
                    if (getTokenInfo(slotId, ref info) == CkrOk)
                    {
                        results.Add(new Pkcs11TokenInfo(NormalizePkcs11Text(info.SerialNumber), NormalizePkcs11Text(info.Label), NormalizePkcs11Text(info.Model)));
                    }
                }

                return results;
            }
            finally
            {
                Marshal.FreeHGlobal(slotList);
            }
        }
        finally
        {
            // Finalize is null if resolving exports failed, so it is only called once resolved.
            // Its exceptions are swallowed so NativeLibrary.Free still runs.
            try
            {
                finalize?.Invoke(nint.Zero);
            }
            catch
            {
            }
            NativeLibrary.Free(handle);
        }
    }

    /// <summary>
    /// Throws if the export is missing. ReadTokenSerials lets that propagate to the caller's trace
    /// note.
    /// </summary>
    private static T GetDelegate<T>(nint handle, string name) where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));
    }

    private static void EnsureOk(uint rv, string operation)
    {
        if (rv != CkrOk)
        {
            throw new InvalidOperationException($"PKCS#11 {operation} failed: 0x{rv:X8}");
        }
    }

    /// <summary>
    /// Token fields are fixed-length and padded, so trailing spaces and NULs are trimmed and the
    /// text is upper-cased. For example, "ab12" followed by 12 spaces becomes "AB12".
    /// </summary>
    private static string NormalizePkcs11Text(byte[]? bytes)
    {
        return bytes == null ? string.Empty : Encoding.ASCII.GetString(bytes).Trim(' ', '\0').ToUpperInvariant();
    }

    /// <summary>
    /// Rejects blanks, lengths outside 4 to 128, values made only of '0', 'F', '-' or space, and
    /// values with fewer than four letters or digits. For example, "0000" and "A1-B" fail, and
    /// "AB12" passes.
    /// </summary>
    private static bool IsUsableSerial(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length >= 4 && value.Length <= 128 && !value.All(character => character is '0' or 'F' or 'f' or '-' or ' ') && value.Count(char.IsLetterOrDigit) >= 4;
    }

    private static string NormalizeHex(string? value) => value?.Trim().ToUpperInvariant() ?? string.Empty;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint CInitialize(nint initArgs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint CFinalize(nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint CGetSlotList(byte tokenPresent, nint slotList, ref uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint CGetTokenInfo(uint slotId, ref CkTokenInfo info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CkVersion
    {
        public byte Major;
        public byte Minor;
    }

    /// <summary>
    /// Fields are laid out in sequence with byte packing. Each text field is a fixed-size byte
    /// array of the length in its SizeConst.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct CkTokenInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[]? Label;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[]? ManufacturerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? Model;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? SerialNumber;

        public uint Flags;
        public uint MaxSessionCount;
        public uint SessionCount;
        public uint MaxRwSessionCount;
        public uint RwSessionCount;
        public uint MaxPinLen;
        public uint MinPinLen;
        public uint TotalPublicMemory;
        public uint FreePublicMemory;
        public uint TotalPrivateMemory;
        public uint FreePrivateMemory;
        public CkVersion HardwareVersion;
        public CkVersion FirmwareVersion;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? UtcTime;

        /// <summary>
        /// Gives every array field a buffer of its declared length before the struct is passed by
        /// reference to C_GetTokenInfo.
        /// </summary>
        public static CkTokenInfo Create()
        {
            return new CkTokenInfo
            {
                Label = new byte[32],
                ManufacturerId = new byte[32],
                Model = new byte[16],
                SerialNumber = new byte[16],
                UtcTime = new byte[16],
            };
        }
    }

    /// <summary>
    /// All three texts have already passed through NormalizePkcs11Text.
    /// </summary>
    private sealed record Pkcs11TokenInfo(string SerialNumber, string Label, string Model);
}
