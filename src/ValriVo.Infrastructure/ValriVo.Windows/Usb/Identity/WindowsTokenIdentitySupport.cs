/*
 * Decides from interface class signatures which USB devices look like tokens, which to report, and
 * when a module's result may be pinned to one device. Also collects a per-flow trace of
 * identification steps and checks a vendor DLL's path and CPU architecture. The checks are
 * independent static methods. The trace list is installed by Begin and put back when its scope is
 * disposed.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace ValriVo.Windows.Usb.Identity;

/// <summary>
/// 什么样的 USB 像证书锁、哪些要报给无界CA、什么时候能把厂商程序读到的那只锁认作这一只。
/// </summary>
public static class WindowsTokenIdentityAutoBinding
{
    /// <summary>插着的 USB 里只有这一只像证书锁，厂商程序读到的才能算在它头上。</summary>
    public static bool CanBindAutomatically(WindowsUsbInventoryItem usbDevice, IReadOnlyList<WindowsUsbInventoryItem> currentInventory) =>
        IsPotentialTokenUsbDevice(usbDevice) && currentInventory.Count(IsPotentialTokenUsbDevice) == 1;

    /// <summary>Hub、键盘鼠标、蓝牙不是要共享的设备；其余的都报上去。</summary>
    public static bool ShouldExposeToValriVo(WindowsUsbInventoryItem device)
    {
        // A device with no interface list falls back to its device class plus '/'. So class '09'
        // still trips the hub test, but it can never equal the three-part keyboard, mouse or
        // Bluetooth signatures.
        var signatures = Signatures(device);
        return !signatures.Any(signature => signature.StartsWith("09/", StringComparison.Ordinal)
                                            || signature is "03/01/01" or "03/01/02" or "E0/01/01");
    }

    /// <summary>智能卡（0B）、厂商自定义（FF）或非键鼠 HID 接口：证书锁通常是这几种。</summary>
    public static bool IsPotentialTokenUsbDevice(WindowsUsbInventoryItem device) =>
        ShouldExposeToValriVo(device)
        && Signatures(device).Any(signature => signature.StartsWith("0B/", StringComparison.Ordinal)
                                               || signature.StartsWith("FF/", StringComparison.Ordinal)
                                               || signature.StartsWith("03/00/", StringComparison.Ordinal));

    /// <summary>
    /// Example: interfaces ['0b/00/00'] yield '0B/00/00', and no interfaces with DeviceClass 'ff'
    /// yield 'FF/'. A blank class yields nothing: ShouldExposeToValriVo then reports the device,
    /// and IsPotentialTokenUsbDevice rejects it.
    /// </summary>
    private static IEnumerable<string> Signatures(WindowsUsbInventoryItem device) =>
        device.InterfaceSignatures is { Count: > 0 } signatures
            ? signatures.Select(signature => signature.ToUpperInvariant())
            : string.IsNullOrWhiteSpace(device.DeviceClass) ? [] : [device.DeviceClass.ToUpperInvariant() + "/"];
}

/// <summary>一次身份识别里各个读取办法留下的逐步记录，只记到当前这条异步流程打开的列表里。</summary>
public static class WindowsTokenIdentityTrace
{
    private static readonly AsyncLocal<List<string>?> Current = new();

    public static IDisposable Begin(List<string> lines)
    {
        var previous = Current.Value;
        Current.Value = lines;
        // Disposing the returned scope puts back whatever list was active before, so nested Begin
        // calls restore the outer list when disposed in reverse order.
        return new Scope(previous);
    }

    /// <summary>
    /// With no list open in the current asynchronous flow, the note is dropped.
    /// </summary>
    public static void Note(string line) => Current.Value?.Add(line);

    /// <summary>
    /// Example: 'ABCDEFGH' becomes 'AB****GH'; any value of six characters or fewer becomes '****';
    /// null or blank becomes the placeholder for none.
    /// </summary>
    public static string Mask(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "无"
        : value.Length <= 6 ? "****"
        : $"{value[..2]}****{value[^2..]}";

    private sealed class Scope(List<string>? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}

/// <summary>只加载装在系统目录或程序目录里的厂商模块：普通用户写不进这些地方。</summary>
public static class WindowsTokenModuleTrust
{
    public static string ValidateTrustedModulePath(string modulePath)
    {
        if (string.IsNullOrWhiteSpace(modulePath) || !Path.IsPathFullyQualified(modulePath))
        {
            throw new ArgumentException("厂商模块必须写完整路径。", nameof(modulePath));
        }

        var full = Path.GetFullPath(modulePath);
        if (!full.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            throw new FileNotFoundException("没有找到厂商模块。", full);
        }

        string[] trusted =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ];
        // Each root is compared with a trailing separator appended, so a sibling folder whose name
        // merely begins with the root's name does not count as inside it. Empty roots, returned
        // when a special folder is absent, are skipped.
        if (!trusted.Any(root => root.Length > 0
                                 && full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                                     StringComparison.OrdinalIgnoreCase)))
        {
            throw new UnauthorizedAccessException($"厂商模块不在系统目录或程序目录里，不加载：{full}");
        }

        return full;
    }
}

/// <summary>看 DLL 的 PE 头里的机器类型，和本进程的位数比一比；不一样的加载不了。</summary>
public static class NativeModuleArchitecture
{
    public static bool IsCompatibleWithCurrentProcess(string modulePath)
    {
        try
        {
            using var file = File.OpenRead(modulePath);
            Span<byte> header = stackalloc byte[64];
            // On files shorter than the 64-byte DOS header, ReadExactly throws
            // EndOfStreamException, an IOException, which the catch turns into false.
            file.ReadExactly(header);
            if (header[0] != 'M' || header[1] != 'Z')
            {
                return false;
            }

            // Offset 0x3C of the DOS header holds the file offset of the PE signature, which is
            // followed directly by the two-byte machine field read below.
            file.Position = BinaryPrimitives.ReadInt32LittleEndian(header[0x3C..]);
            Span<byte> pe = stackalloc byte[6];
            file.ReadExactly(pe);
            if (!pe[..4].SequenceEqual("PE\0\0"u8))
            {
                return false;
            }

            var machine = BinaryPrimitives.ReadUInt16LittleEndian(pe[4..]);
            return (machine, RuntimeInformation.ProcessArchitecture) switch
            {
                (0x8664, Architecture.X64) => true,
                (0x014C, Architecture.X86) => true,
                (0xAA64, Architecture.Arm64) => true,
                _ => false
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
