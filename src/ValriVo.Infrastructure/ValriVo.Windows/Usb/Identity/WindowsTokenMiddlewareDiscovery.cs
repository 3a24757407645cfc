/*
 * Scans the system folder and vendor folders under Program Files for DLLs whose PE export table
 * names the PKCS#11 or SKF entry point. It reports one module record per matching export. Discover
 * runs the scan once under a lock and caches the array for the life of the instance.
 * ExportedMarkers locates the export name table, and HasName binary-searches it for each marker.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ValriVo.Windows.Usb.Identity;

/// <summary>
/// 找本机装好的证书锁厂商模块：系统目录里的 DLL，和程序目录下厂商文件夹（两层以内）里的 DLL，
/// 看 PE 导出表里有没有 PKCS#11 的 C_GetFunctionList 或 SKF 的 SKF_EnumDev。
/// 扫一遍要一会儿，找到的结果在本进程里一直沿用。
/// </summary>
public sealed class WindowsTokenMiddlewareDiscovery(ILogger<WindowsTokenMiddlewareDiscovery> logger) : IWindowsTokenMiddlewareDiscovery
{
    private static readonly (WindowsTokenMiddlewareKind Kind, string Export)[] Markers =
        [(WindowsTokenMiddlewareKind.Pkcs11, "C_GetFunctionList"), (WindowsTokenMiddlewareKind.Skf, "SKF_EnumDev")];

    private readonly object _gate = new();
    private WindowsTokenMiddlewareModule[]? _found;

    public IEnumerable<WindowsTokenMiddlewareModule> Discover(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        lock (_gate)
        {
            // A cancelled scan throws before anything is assigned, so _found stays null and the
            // next call scans again.
            return _found ??= Scan(cancellationToken);
        }
    }

    private WindowsTokenMiddlewareModule[] Scan(CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        (string Folder, int Depth)[] roots =
        [
            (Environment.GetFolderPath(Environment.SpecialFolder.System), 0),
            (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 2),
        ];
        List<WindowsTokenMiddlewareModule> modules = [];
        // Empty paths from absent special folders are dropped. DistinctBy avoids scanning one
        // folder twice when two roots resolve to the same path.
        foreach (var (folder, depth) in roots.Where(root => root.Folder.Length > 0 && Directory.Exists(root.Folder))
                                             .DistinctBy(root => root.Folder, StringComparer.OrdinalIgnoreCase))
        {
            // Depth 0 lists only the system folder itself; depth 2 also walks subfolders up to two
            // levels below Program Files. Inaccessible folders are skipped instead of failing the
            // scan.
            var options = new EnumerationOptions { RecurseSubdirectories = depth > 0, MaxRecursionDepth = depth, IgnoreInaccessible = true };
            foreach (var path in Directory.EnumerateFiles(folder, "*.dll", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A DLL exporting both markers yields two records with the same path, one per
                // kind.
                modules.AddRange(ExportedMarkers(path).Select(marker => new WindowsTokenMiddlewareModule(marker.Kind, path, "pe-export:" + marker.Export)));
            }
        }

        logger.LogInformation("在本机找到 {Count} 个证书锁厂商模块，用时 {Elapsed}：{Modules}",
            modules.Count, Stopwatch.GetElapsedTime(started), string.Join("；", modules.Select(module => $"{module.Kind} {module.ModulePath}")));
        return [.. modules];
    }

    /// <summary>导出名表按字节序排好（系统按名找函数时就是二分查找），这里也二分查找。</summary>
    private static (WindowsTokenMiddlewareKind Kind, string Export)[] ExportedMarkers(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var headers = new PEHeaders(stream);
            if (headers.PEHeader is not { } header || !headers.TryGetDirectoryOffset(header.ExportTableDirectory, out var directory))
            {
                return [];
            }

            using var reader = new BinaryReader(stream);
            // Offsets 24 and 32 of the export directory hold the number of names and the RVA of
            // the name pointer table. TryGetDirectoryOffset with a zero-size entry turns that RVA
            // into a file offset.
            stream.Position = directory + 24;
            var count = reader.ReadInt32();
            stream.Position = directory + 32;
            if (!headers.TryGetDirectoryOffset(new DirectoryEntry(reader.ReadInt32(), 0), out var names))
            {
                return [];
            }

            return [.. Markers.Where(marker => HasName(stream, reader, headers, names, count, marker.Export))];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException or ArgumentException)
        {
            return [];
        }
    }

    private static bool HasName(Stream stream, BinaryReader reader, PEHeaders headers, int names, int count, string export)
    {
        for (int low = 0, high = count - 1; low <= high;)
        {
            var middle = low + (high - low) / 2;
            stream.Position = names + 4L * middle;
            if (!headers.TryGetDirectoryOffset(new DirectoryEntry(reader.ReadInt32(), 0), out var at))
            {
                return false;
            }

            stream.Position = at;
            // Names are read 64 bytes at a time and cut at the first zero byte. Both markers are
            // shorter than that, so comparing a truncated longer name against them still orders
            // correctly.
            var bytes = reader.ReadBytes(64);
            var end = Array.IndexOf(bytes, (byte)0);
            // Ordinal comparison follows the byte order of the ASCII name table: a name sorting
            // before the marker moves the search right, otherwise left.
            var order = string.CompareOrdinal(Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end), export);
            if (order == 0)
            {
                return true;
            }

            (low, high) = order < 0 ? (middle + 1, high) : (low, middle - 1);
        }

        return false;
    }
}
