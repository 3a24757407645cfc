/*
 * Turns an identity namespace, VID, PID and physical value into an uppercase SHA-256 hex string.
 * The same device yields the same hash regardless of casing, surrounding spaces or a 0x prefix.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <summary>
/// USB 物理身份散列：命名空间、VID、PID、物理值规范化为大写后用 "|" 连接，取 SHA256 的十六进制。
/// </summary>
public static class UsbIdentityFingerprint
{
    public static string BuildPhysicalIdentityHash(string identityNamespace, string vid, string pid, string physicalValue)
    {
        // Example: USB_SERIAL, 1a2b, 3C4D and abc123 become "USB_SERIAL|1A2B|3C4D|ABC123" before
        // hashing.
        var normalized = string.Join('|',
            identityNamespace.Trim().ToUpperInvariant(),
            NormalizeHex(vid),
            NormalizeHex(pid),
            physicalValue.Trim().ToUpperInvariant());
        return Sha256(normalized);
    }

    private static string NormalizeHex(string? value)
    {
        var normalized = (value ?? string.Empty).Trim()
                                                .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
                                                .ToUpperInvariant();
        // " 0x1a2b " passes as "1A2B"; "1A2" or "12G4" throws, so no hash is produced.
        if (normalized.Length != 4 || !normalized.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("USB 十六进制字段必须是 4 位。", nameof(value));
        }

        return normalized;
    }

    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
