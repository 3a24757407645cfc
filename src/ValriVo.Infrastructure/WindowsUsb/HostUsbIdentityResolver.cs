/*
 * Turns a USB inventory into per-device identity reports. Ports flagged as taken over, by stable
 * identity, reuse the descriptors and identity stored in HostUsbIdentityCache. Every other exposed
 * device goes through ResolveAsync, which reduces the token provider's candidates to one hash,
 * plus aliases, built by UsbIdentityFingerprint. Results that carry a hash are remembered, and the
 * cache is flushed once per full pass. DescribeAsync runs the same per-device resolution but only
 * writes text lines and never updates the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValriVo.Windows.Usb;
using ValriVo.Windows.Usb.Identity;

namespace ValriVo.Infrastructure.WindowsUsb;

public sealed class HostUsbIdentityResolver
{
    private readonly IWindowsTokenIdentityProvider _tokenIdentityProvider;
    private readonly HostUsbIdentityCache _cache;
    private readonly ILogger<HostUsbIdentityResolver> _logger;

    public HostUsbIdentityResolver(
        IWindowsTokenIdentityProvider tokenIdentityProvider,
        HostUsbIdentityCache cache,
        ILogger<HostUsbIdentityResolver> logger)
    {
        _tokenIdentityProvider = tokenIdentityProvider;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// 为每台要上报的设备确定身份。已交给共享组件的端口读不了身份，沿用缓存里记下的结论；
    /// 其余设备完整识别，拿到身份后记进缓存。
    /// </summary>
    public async Task<IReadOnlyList<HostUsbDeviceReport>> ResolveAllAsync(
        IReadOnlyList<WindowsUsbInventoryItem> inventory,
        IReadOnlyDictionary<string, bool> takenOverByInstanceId,
        CancellationToken cancellationToken)
    {
        // Remembered descriptors are applied before the exposure filter, so a taken-over port is
        // judged as it looked when identified; with no cache entry the live record is used
        // unchanged.
        var effective = inventory
                        .Select(device => takenOverByInstanceId.GetValueOrDefault(device.StableIdentity)
                                              ? _cache.Find(device.StableIdentity)?.Apply(device) ?? device
                                              : device)
                        .Where(WindowsTokenIdentityAutoBinding.ShouldExposeToValriVo)
                        .ToArray();
        var reports = new List<HostUsbDeviceReport>(effective.Length);
        foreach (var device in effective)
        {
            HostUsbIdentity identity;
            // A taken-over port with no cache entry falls through to full resolution.
            if (takenOverByInstanceId.GetValueOrDefault(device.StableIdentity) &&
                _cache.Find(device.StableIdentity) is { } remembered)
            {
                identity = remembered.Identity;
            }
            else
            {
                try
                {
                    // Other devices are passed as the filtered list, so the provider sees only
                    // devices that will be reported.
                    identity = await ResolveAsync(device, effective, cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning(exception, "读取 USB 身份失败 BusId={BusId}", device.BusId);
                    identity = new HostUsbIdentity("Unknown");
                }

                // Unknown and Conflict carry no hash, so they never overwrite an identity
                // remembered earlier.
                if (identity.PhysicalIdentityHash is not null)
                {
                    _cache.Remember(device, identity);
                }
            }

            reports.Add(new HostUsbDeviceReport(device, identity));
        }

        // One write per pass; if cancellation escapes the loop, this is skipped and new entries
        // stay only in memory.
        _cache.Flush();
        return reports;
    }

    /// <summary>
    /// 诊断用：逐台写出设备的端口、VID/PID、描述、类别、接口明细、掩码后的序列号，
    /// 以前记下的身份，以及这次识别时身份模块的逐步记录。
    /// </summary>
    public async Task<IReadOnlyList<string>> DescribeAsync(
        IReadOnlyList<WindowsUsbInventoryItem> inventory,
        IReadOnlyDictionary<string, bool> takenOverByInstanceId,
        CancellationToken cancellationToken)
    {
        // Walks the unfiltered inventory, so devices that would not be reported are listed too.
        var lines = new List<string>();
        foreach (var device in inventory)
        {
            lines.Add($"{device.BusId} {device.Vid}:{device.Pid} {device.Product} 类别={device.DeviceClass} 接口={string.Join(",", device.InterfaceSignatures ?? [])} " +
                      $"自带序列号={(device.HasLikelyUsbSerial ? WindowsTokenIdentityTrace.Mask(device.SerialNumber) : "无")} " +
                      $"像证书锁={WindowsTokenIdentityAutoBinding.IsPotentialTokenUsbDevice(device)} 会上报={WindowsTokenIdentityAutoBinding.ShouldExposeToValriVo(device)}");
            var cached = _cache.Find(device.StableIdentity)?.Identity;
            lines.Add($"  以前记下的身份：{(cached is null ? "没有" : cached.Status)}");
            if (takenOverByInstanceId.GetValueOrDefault(device.StableIdentity))
            {
                lines.Add("  现在已经交给共享组件，读不了，沿用以前记下的");
                continue;
            }

            // The trace appends the identity module's steps to the same list and is disposed at
            // the end of each iteration.
            using var trace = WindowsTokenIdentityTrace.Begin(lines);
            try
            {
                var identity = await ResolveAsync(device, inventory, cancellationToken);
                lines.Add($"  这次读到的身份：{identity.Status}{(identity.PhysicalIdentityHash is null ? "（无）" : string.Empty)}");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                lines.Add($"  读取出错：{exception.GetType().Name} {exception.Message}");
            }
        }

        return lines;
    }

    /// <summary>
    /// 由身份提供方的高置信度结果推导设备身份；同一来源给出多个不同值时判为冲突，
    /// 没有提供方结果时退回 USB 序列号。
    /// </summary>
    public async Task<HostUsbIdentity> ResolveAsync(
        WindowsUsbInventoryItem device,
        IReadOnlyList<WindowsUsbInventoryItem> inventory,
        CancellationToken cancellationToken)
    {
        // The serial hash is computed only when the device reports a likely serial that is not
        // blank; it is used as the fallback or as an extra alias.
        var usbSerialHash = device.HasLikelyUsbSerial && !string.IsNullOrWhiteSpace(device.SerialNumber)
                                ? UsbIdentityFingerprint.BuildPhysicalIdentityHash(
                                    "USB_SERIAL", device.Vid, device.Pid, device.SerialNumber)
                                : null;
        var candidates = await _tokenIdentityProvider.DiscoverAsync(device, inventory, cancellationToken);
        var evidence = new List<(string Source, string Hash, string? BindingEvidence, int Score)>();
        // Only candidates with confidence of at least 90 count, grouped by source with
        // case-insensitive names.
        foreach (var group in candidates
                              .Where(candidate => candidate.Confidence >= 90)
                              .GroupBy(candidate => candidate.Source, StringComparer.OrdinalIgnoreCase))
        {
            var top = group.Max(candidate => candidate.Confidence);
            // Within a source, only the top confidence survives; values are trimmed, upper-cased,
            // blanks dropped and duplicates merged. For example, "ab12 " and "AB12" at 95 become
            // one value, while a 92 candidate is ignored.
            WindowsTokenIdentityCandidate[] values = [.. group.Where(candidate => candidate.Confidence == top)
                                  .Select(candidate => candidate with { IdentityValue = candidate.IdentityValue.Trim().ToUpperInvariant() })
                                  .Where(candidate => candidate.IdentityValue.Length > 0)
                                  .DistinctBy(candidate => candidate.IdentityValue, StringComparer.Ordinal)];
            // Two different values at the same top confidence, such as AB12 and CD34 at 95, make
            // the whole result Conflict, whatever the other sources said.
            if (values.Length > 1)
            {
                return new HostUsbIdentity("Conflict");
            }

            if (values.Length == 1)
            {
                evidence.Add((
                    values[0].Source,
                    UsbIdentityFingerprint.BuildPhysicalIdentityHash(
                        $"WINDOWS_PROVIDER:{values[0].Source}", device.Vid, device.Pid, values[0].IdentityValue),
                    values[0].BindingEvidence,
                    top));
            }
        }

        if (evidence.Count > 0)
        {
            // The highest score wins. Ties go to ProviderPriority and then to the ordinal source
            // name. For example, Pkcs11TokenSerial at 95 beats WinSCardIdentity at 95, but
            // WinSCardIdentity at 99 beats both.
            var primary = evidence
                          .OrderByDescending(item => item.Score)
                          .ThenBy(item => ProviderPriority(item.Source))
                          .ThenBy(item => item.Source, StringComparer.Ordinal)
                          .First();
            // Each remaining source becomes an alias, and the primary's own hash is excluded.
            var aliases = evidence
                          .Where(item => item.Hash != primary.Hash)
                          .Select(item => new UsbIdentityAlias(item.Hash, item.Source, item.Source, item.BindingEvidence)).ToList();
            // The USB serial hash is added as one more alias only when it is not already the
            // primary or an alias.
            if (usbSerialHash is not null && usbSerialHash != primary.Hash &&
                aliases.All(alias => alias.PhysicalIdentityHash != usbSerialHash))
            {
                aliases.Add(new UsbIdentityAlias(
                    usbSerialHash,
                    "StandardUsbSerial",
                    "StandardUsbSerial",
                    "same-location-token-provider-plus-usb-serial"));
            }

            return new HostUsbIdentity(primary.Source, primary.Hash, aliases);
        }

        // With no provider evidence, the identity rests on the USB serial alone, or is Unknown if
        // there is none.
        return usbSerialHash is null
                   ? new HostUsbIdentity("Unknown")
                   : new HostUsbIdentity("StandardUsbSerial", usbSerialHash);
    }

    /// <summary>
    /// Lower ranks win ties. Unlisted sources all rank 10 and are then ordered by name.
    /// </summary>
    private static int ProviderPriority(string source) => source switch
    {
        "Pkcs11TokenSerial" => 0,
        "WinSCardIdentity" => 1,
        "VendorProviderIdentity" => 2,
        _ => 10
    };
}
