/*
 * Looks up a serial number for a USB smart-card token through the Windows smart card service
 * (WinSCard). It lists the service's readers with their PnP device instance IDs and keeps those
 * whose ID contains the device's VID and PID. It then picks one reader by an exact instance-ID
 * match or a one-reader, one-device rule. It opens that reader in direct mode and reads the vendor
 * serial attribute. Each native handle and buffer is freed in a `finally` block. Failures other
 * than cancellation are written to the trace and give an empty list, and the returned task is
 * already complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ValriVo.Windows.Usb.Identity;

public sealed class WinSCardWindowsTokenIdentitySource : IWindowsTokenIdentitySource
{
    private const uint ScardScopeSystem = 2;
    private const uint ScardShareDirect = 3;
    private const uint ScardProtocolUndefined = 0;
    private const uint ScardLeaveCard = 0;
    /// <summary>
    /// WinSCard attribute ID for the reader's vendor-assigned serial number, read with
    /// `SCardGetAttrib`.
    /// </summary>
    private const uint ScardAttrVendorIfdSerialNo = 0x00010103;
    private const int ScardSuccess = 0;
    /// <summary>
    /// `SCARD_E_NO_READERS_AVAILABLE`: the list call reports this when no reader exists, and it is
    /// treated as an empty list rather than an error.
    /// </summary>
    private const int ScardENoReadersAvailable = unchecked((int)0x8010002E);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(IntPtr context, string? groups, IntPtr readers, ref uint readerCharacters);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardGetReaderDeviceInstanceId(
        IntPtr context,
        string readerName,
        IntPtr deviceInstanceId,
        ref uint deviceInstanceIdCharacters);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(
        IntPtr context,
        string readerName,
        uint shareMode,
        uint preferredProtocols,
        out IntPtr card,
        out uint activeProtocol);

    [DllImport("winscard.dll")]
    private static extern int SCardGetAttrib(IntPtr card, uint attributeId, IntPtr attribute, ref uint attributeBytes);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(IntPtr card, uint disposition);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(IntPtr context);

    /// <summary>
    /// The result holds at most one candidate, because both accepted branches choose a single
    /// reader. It is empty on non-Windows hosts, when no reader matches, when the match is
    /// ambiguous, or when the serial is unusable.
    /// </summary>
    public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
        WindowsUsbInventoryItem usbDevice,
        IReadOnlyList<WindowsUsbInventoryItem> currentInventory,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(Array.Empty<WindowsTokenIdentityCandidate>());
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            IReadOnlyList<ReaderSnapshot> readers = EnumerateReaders();
            WindowsTokenIdentityTrace.Note(readers.Count == 0
                ? "  系统的智能卡服务里没有读卡器"
                : "  系统的智能卡服务里有：" + string.Join("；", readers.Select(reader => reader.Name + "（" + reader.DeviceInstanceId + "）")));
            // Matching is a case-insensitive substring test, so an ID such as
            // `USB\VID_1234&PID_5678\X` matches Vid "1234" and Pid "5678".
            ReaderSnapshot[] exactMatches = readers
                .Where(reader => MatchesVidPid(reader.DeviceInstanceId, usbDevice.Vid, usbDevice.Pid))
                .ToArray();
            if (exactMatches.Length == 0)
            {
                return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(
                    Array.Empty<WindowsTokenIdentityCandidate>());
            }

            // Fallback: accept only when one unique USB card reader and one
            // unique WinSCard reader share VID/PID. This cannot distinguish same-model tokens,
            // so physical ordering is not treated as identity.
            int sameModelUsbCount = currentInventory.Count(item =>
                string.Equals(item.Vid, usbDevice.Vid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Pid, usbDevice.Pid, StringComparison.OrdinalIgnoreCase));

            // Both sides are normalized by trimming, turning '/' into '\' and upper-casing, so
            // "usb/vid_1234" and "USB\VID_1234" compare equal.
            ReaderSnapshot[] strictMatches = exactMatches
                .Where(reader => string.Equals(
                    NormalizeInstanceId(reader.DeviceInstanceId),
                    NormalizeInstanceId(usbDevice.StableIdentity),
                    StringComparison.Ordinal))
                .ToArray();
            ReaderSnapshot[] winner;
            string mappingSource;
            int confidence;
            // The exact instance-ID match wins first. For example, with two same-model tokens
            // plugged in and no exact match, `sameModelUsbCount` is 2 and nothing is returned.
            if (strictMatches.Length == 1)
            {
                winner = strictMatches;
                mappingSource = "winscard-reader-pnp-exact";
                confidence = 100;
            }
            else if (sameModelUsbCount == 1 && exactMatches.Length == 1)
            {
                winner = exactMatches;
                mappingSource = "single-usb-single-winscard-reader";
                confidence = 90;
            }
            else
            {
                WindowsTokenIdentityTrace.Note(
                    $"  同型号的读卡器有 {exactMatches.Length} 个、同型号的 USB 有 {sameModelUsbCount} 只，对不上是哪一只");
                return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(
                    Array.Empty<WindowsTokenIdentityCandidate>());
            }

            List<WindowsTokenIdentityCandidate> candidates = new(winner.Length);
            foreach (ReaderSnapshot reader in winner)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each serial read opens its own smart-card context, separate from the one used to
                // list readers.
                string? value = ReadReaderSerial(reader.Name);
                WindowsTokenIdentityTrace.Note($"  {reader.Name}：序列号={WindowsTokenIdentityTrace.Mask(value)}");
                // A reader whose serial fails the usability checks adds no candidate, so the list
                // can come back empty.
                if (IsUsableSerial(value))
                {
                    candidates.Add(new WindowsTokenIdentityCandidate(
                        "WinSCardIdentity", value!, mappingSource, confidence, reader.Name));
                }
            }

            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(candidates);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // This catch also covers overflows from the `checked` size conversions. Cancellation
            // is excluded, so it still propagates to the caller as an exception.
            WindowsTokenIdentityTrace.Note($"  出错 {exception.GetType().Name} {exception.Message}");
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(Array.Empty<WindowsTokenIdentityCandidate>());
        }
    }

    /// <summary>
    /// Uses one system-scope context for listing and for every instance-ID lookup, and releases it
    /// in `finally`. Readers whose instance ID cannot be read are left out.
    /// </summary>
    private static IReadOnlyList<ReaderSnapshot> EnumerateReaders()
    {
        List<ReaderSnapshot> result = new();
        int establish = SCardEstablishContext(ScardScopeSystem, IntPtr.Zero, IntPtr.Zero, out IntPtr context);
        if (establish != ScardSuccess)
        {
            WindowsTokenIdentityTrace.Note($"  连不上系统的智能卡服务 0x{establish:X8}");
            return result;
        }

        try
        {
            uint characters = 0;
            // A zero pointer asks only for the size, in UTF-16 characters, of the name
            // multi-string: every name ends in '\0' and the list ends with an extra '\0'.
            int status = SCardListReaders(context, null, IntPtr.Zero, ref characters);
            // A length of 1 or less holds only the final terminator, so there are no readers.
            if (status == ScardENoReadersAvailable || characters <= 1)
            {
                return result;
            }
            // The 65536-character cap bounds the unmanaged allocation.
            if (status != ScardSuccess || characters > 65536)
            {
                return result;
            }

            // The count is in characters, so the byte size is characters times two.
            IntPtr buffer = Marshal.AllocHGlobal(checked((int)(characters * sizeof(char))));
            try
            {
                status = SCardListReaders(context, null, buffer, ref characters);
                if (status != ScardSuccess)
                {
                    return result;
                }

                // `RemoveEmptyEntries` drops the terminators, so "A\0B\0\0" yields the reader
                // names A and B.
                string? all = Marshal.PtrToStringUni(buffer, checked((int)characters));
                foreach (string name in (all ?? string.Empty).Split('\0', StringSplitOptions.RemoveEmptyEntries))
                {
                    string? instanceId = GetReaderDeviceInstanceId(context, name);
                    if (!string.IsNullOrWhiteSpace(instanceId))
                    {
                        result.Add(new ReaderSnapshot(name.Trim(), instanceId.Trim()));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            SCardReleaseContext(context);
        }

        return result;
    }

    /// <summary>
    /// Uses the same size-then-fill pattern with a 4096-character cap. It returns null on any
    /// failure and strips trailing '\0' from the result.
    /// </summary>
    private static string? GetReaderDeviceInstanceId(IntPtr context, string readerName)
    {
        uint characters = 0;
        int status = SCardGetReaderDeviceInstanceId(context, readerName, IntPtr.Zero, ref characters);
        if (status != ScardSuccess || characters <= 1 || characters > 4096)
        {
            return null;
        }

        IntPtr buffer = Marshal.AllocHGlobal(checked((int)(characters * sizeof(char))));
        try
        {
            status = SCardGetReaderDeviceInstanceId(context, readerName, buffer, ref characters);
            return status == ScardSuccess
                ? (Marshal.PtrToStringUni(buffer, checked((int)characters)) ?? string.Empty).TrimEnd('\0')
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Connects in direct share mode with no protocol, which opens the reader itself for attribute
    /// access. The nested `finally` blocks free the buffer, then disconnect with the leave-card
    /// disposition, then release the context.
    /// </summary>
    private static string? ReadReaderSerial(string readerName)
    {
        int establish = SCardEstablishContext(ScardScopeSystem, IntPtr.Zero, IntPtr.Zero, out IntPtr context);
        if (establish != ScardSuccess)
        {
            return null;
        }

        try
        {
            int connect = SCardConnect(context, readerName, ScardShareDirect, ScardProtocolUndefined, out IntPtr card, out uint protocol);
            if (connect != ScardSuccess)
            {
                WindowsTokenIdentityTrace.Note($"  {readerName}：打不开 0x{connect:X8}");
                return null;
            }

            try
            {
                uint length = 0;
                // First call with no buffer reports the attribute size in bytes, unlike the
                // character counts used for reader names.
                int status = SCardGetAttrib(card, ScardAttrVendorIfdSerialNo, IntPtr.Zero, ref length);
                // Caps the serial attribute at 1024 bytes; a failure here is traced as the reader
                // not supplying a serial.
                if (status != ScardSuccess || length == 0 || length > 1024)
                {
                    WindowsTokenIdentityTrace.Note($"  {readerName}：不提供序列号 0x{status:X8}");
                    return null;
                }

                IntPtr buffer = Marshal.AllocHGlobal(checked((int)length));
                try
                {
                    // The second call may lower `length` to the bytes actually written, and only
                    // those are copied.
                    status = SCardGetAttrib(card, ScardAttrVendorIfdSerialNo, buffer, ref length);
                    if (status != ScardSuccess || length == 0)
                    {
                        return null;
                    }

                    int byteCount = checked((int)length);
                    byte[] bytes = new byte[byteCount];
                    Marshal.Copy(buffer, bytes, 0, byteCount);
                    return NormalizeSerial(bytes);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                SCardDisconnect(card, ScardLeaveCard);
            }
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    /// <summary>
    /// Trailing zero bytes are trimmed first. The bytes are decoded as UTF-16LE when every
    /// odd-index byte is zero, otherwise as UTF-8. The result is then trimmed of whitespace and
    /// '\0' and upper-cased.
    /// </summary>
    private static string NormalizeSerial(byte[] bytes)
    {
        int end = bytes.Length;
        while (end > 0 && bytes[end - 1] == 0)
        {
            end--;
        }
        if (end == 0)
        {
            return string.Empty;
        }

        string decoded;
        // Rounding up to an even count restores the zero high byte of the last UTF-16 character
        // removed by the trim. For bytes 41 00 42 00 31 00 32 00, end is 7 and `unicodeEnd` is 8.
        // Odd bytes 1, 3, 5 and 7 are all zero, so the result is "AB12".
        int unicodeEnd = end + end % 2;
        // At least two UTF-16 characters (4 bytes) are required before UTF-16 is assumed.
        if (unicodeEnd >= 4 && Enumerable.Range(1, unicodeEnd / 2).All(index => bytes[index * 2 - 1] == 0))
        {
            decoded = System.Text.Encoding.Unicode.GetString(bytes, 0, unicodeEnd);
        }
        else
        {
            decoded = System.Text.Encoding.UTF8.GetString(bytes, 0, end);
        }

        return decoded.Trim(' ', '\0', '\r', '\n', '\t').ToUpperInvariant();
    }

    /// <summary>
    /// Accepts 4 to 128 characters that are not made only of spaces, dashes, '0' or 'F'/'f', and
    /// that contain at least four letters or digits. So "0000-0000" and "FFFF" are rejected.
    /// </summary>
    private static bool IsUsableSerial(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length < 4 || value.Length > 128)
        {
            return false;
        }
        if (value.All(static character => character is ' ' or '-' or '0' or 'F' or 'f'))
        {
            return false;
        }
        return value.Count(static character => char.IsLetterOrDigit(character)) >= 4;
    }

    private static bool MatchesVidPid(string instanceId, string vid, string pid)
    {
        return instanceId.Contains("VID_" + vid, StringComparison.OrdinalIgnoreCase) &&
               instanceId.Contains("PID_" + pid, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeInstanceId(string? value)
    {
        return (value ?? string.Empty).Trim().Replace('/', '\\').ToUpperInvariant();
    }

    /// <summary>
    /// A reader's trimmed name paired with its trimmed PnP device instance ID.
    /// </summary>
    private sealed record ReaderSnapshot(string Name, string DeviceInstanceId);
}
