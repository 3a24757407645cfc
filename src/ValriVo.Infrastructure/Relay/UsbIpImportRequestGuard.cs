/*
 * Reads the first 40-byte USB/IP frame from the peer and checks that it is an import request for
 * the agreed bus id. It returns the bus id together with the raw frame so the frame can be
 * forwarded unchanged. Each failure becomes a RelayProtocolException with its own code.
 */
using System.Buffers.Binary;
using System.Text;

namespace ValriVo.Infrastructure.Relay;

/// <summary>对方发来的第一条 USB/IP 导入请求，原样保留以便转给本机共享服务。</summary>
public sealed record UsbIpImportRequest(string BusId, byte[] Frame);

/// <summary>
/// 读出并校验一条完整的 OP_REQ_IMPORT：版本 0x0111、命令 0x8003、状态 0，后跟 32 字节的 busid。
/// 只放行会话里约定的那只设备。
/// </summary>
public static class UsbIpImportRequestGuard
{
    internal const int FrameSize = 40;
    private const ushort Version = 0x0111;
    private const ushort OpReqImport = 0x8003;

    public static async Task<UsbIpImportRequest> ReadAndValidateAsync(
        Stream stream, string expectedBusId, CancellationToken cancellationToken)
    {
        var frame = new byte[FrameSize];
        try
        {
            // A stream that ends before 40 bytes makes ReadExactlyAsync throw
            // EndOfStreamException, which is reported as a truncated import.
            await stream.ReadExactlyAsync(frame, cancellationToken);
        }
        catch (EndOfStreamException)
        {
            throw new RelayProtocolException("usbip_import_truncated", "对方没有发来完整的 USB 导入请求。");
        }

        if (BinaryPrimitives.ReadUInt16BigEndian(frame) != Version
            || BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(2)) != OpReqImport
            || BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(4)) != 0)
        {
            throw new RelayProtocolException("usbip_import_invalid", "对方发来的不是 USB 导入请求。");
        }

        // The bus id field is 32 ASCII bytes padded with NULs, so "1-2" followed by 29 zero bytes
        // becomes "1-2". It is then compared case-insensitively.
        var busId = Encoding.ASCII.GetString(frame, 8, 32).TrimEnd('\0');
        if (!string.Equals(busId, expectedBusId, StringComparison.OrdinalIgnoreCase))
        {
            throw new RelayProtocolException("usbip_import_busid_mismatch", "对方请求的不是这次会话约定的 USB。",
                $"expected={expectedBusId} actual={busId}");
        }

        return new UsbIpImportRequest(busId, frame);
    }
}
