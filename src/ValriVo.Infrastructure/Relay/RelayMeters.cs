/*
 * Two observers measure traffic passing through a relay. RelayTurnaroundMeter times each question,
 * from the first client-to-provider bytes to the next provider-to-client bytes, and records the
 * slowest downstream write. UsbIpUrbMeter parses USB/IP headers in both directions: it pairs
 * submits with their replies by sequence number to time URBs, and it counts unlinks. Each
 * direction keeps its own partial header and skip count, because a header can be split across
 * chunks. Both meters guard their state with a private lock, so calls from the two directions may
 * overlap, and Summary renders the totals as one line.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace ValriVo.Infrastructure.Relay;

/// <summary>流上一问一答的往返：发往 USB 的字节开始算，第一段回来的字节结束；另记写入下游的最长耗时。</summary>
public sealed class RelayTurnaroundMeter : IRelayStreamObserver, IRelayStreamWriteObserver
{
    private readonly object _gate = new();
    /// <summary>
    /// Zero means no question is outstanding. Otherwise this holds the Stopwatch timestamp of the
    /// first bytes sent since the last reply.
    /// </summary>
    private long _askedAt;
    private int _turns;
    private double _totalMs, _maxMs, _maxWriteMs;
    private long _sent, _received;

    public void Observe(RelayStreamDirection direction, ReadOnlySpan<byte> bytes)
    {
        lock (_gate)
        {
            if (direction == RelayStreamDirection.ClientToProvider)
            {
                _sent += bytes.Length;
                // Only the first chunk of a question starts the clock; later chunks before a reply
                // are counted but not timed.
                if (_askedAt == 0) _askedAt = Stopwatch.GetTimestamp();
                return;
            }

            _received += bytes.Length;
            // Replies with no outstanding question, including later chunks of the same reply, only
            // add bytes. Example: asked at t, reply chunks at t+3 ms and t+5 ms record one turn of
            // 3 ms.
            if (_askedAt == 0) return;
            var ms = Stopwatch.GetElapsedTime(_askedAt).TotalMilliseconds;
            _askedAt = 0;
            _turns++;
            _totalMs += ms;
            _maxMs = Math.Max(_maxMs, ms);
        }
    }

    public void ObserveWrite(RelayStreamDirection direction, long startedAt)
    {
        var ms = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
        lock (_gate) _maxWriteMs = Math.Max(_maxWriteMs, ms);
    }

    public string? Summary()
    {
        lock (_gate)
        {
            return _turns == 0 ? null
                : $"往返 {_turns} 次，平均 {_totalMs / _turns:0.0} ms，最长 {_maxMs:0.0} ms；发出 {_sent} 字节，收到 {_received} 字节；写入最长 {_maxWriteMs:0.0} ms";
        }
    }
}

/// <summary>
/// 从 USB/IP 头里数 URB：CMD_SUBMIT 和 RET_SUBMIT 按序号配对计时。像 <see cref="UsbIpOpeningCapture"/> 一样先跳过导入应答
/// （客户端这一侧还要先跳过导入请求），遇到不认识的命令就停。
/// </summary>
public sealed class UsbIpUrbMeter(bool clientSide) : IRelayStreamObserver
{
    private const int HeaderSize = UsbIpOpeningCapture.HeaderSize;
    private readonly object _gate = new();
    /// <summary>
    /// Submitted URBs by sequence number, with the submit time and whether the transfer is IN.
    /// </summary>
    private readonly Dictionary<uint, (long At, bool IsIn)> _pending = [];
    /// <summary>
    /// Maps each unlink's sequence number to the sequence number of the URB it withdraws.
    /// </summary>
    private readonly Dictionary<uint, uint> _unlinking = [];
    /// <summary>
    /// On the client side the 40-byte import request comes before the first header and is skipped.
    /// The client-bound side first reads the import reply header.
    /// </summary>
    private readonly Side _toProvider = new(clientSide ? UsbIpImportRequestGuard.FrameSize : 0, HeaderSize);
    private readonly Side _toClient = new(0, UsbIpOpeningCapture.ImportReplyHeaderSize);
    private int _in, _out, _unlinks;
    private long _bytes;
    private double _totalMs, _maxMs;
    private string? _stopped;

    public void Observe(RelayStreamDirection direction, ReadOnlySpan<byte> bytes)
    {
        lock (_gate)
        {
            var side = direction == RelayStreamDirection.ClientToProvider ? _toProvider : _toClient;
            // Once statistics stop, the rest of this chunk and all later chunks are ignored.
            while (bytes.Length > 0 && _stopped is null)
            {
                if (side.Skip > 0)
                {
                    var skip = (int)Math.Min(side.Skip, bytes.Length);
                    side.Skip -= skip;
                    bytes = bytes[skip..];
                    continue;
                }

                var take = Math.Min(side.Need - side.Filled, bytes.Length);
                bytes[..take].CopyTo(side.Header.AsSpan(side.Filled));
                bytes = bytes[take..];
                // An incomplete header keeps its filled bytes and waits for the next chunk.
                if ((side.Filled += take) < side.Need) break;
                side.Filled = 0;
                if (side.Need == UsbIpOpeningCapture.ImportReplyHeaderSize)
                {
                    // 导入应答：8 字节头，成功时后面跟 312 字节设备描述。
                    side.Need = HeaderSize;
                    // A nonzero status at offset 4 of the import reply stops the statistics.
                    if (U32(side.Header, 4) != 0) _stopped = "USB 共享服务拒绝了导入";
                    side.Skip = UsbIpOpeningCapture.ImportReplyDeviceSize;
                    continue;
                }

                Header(side);
            }
        }
    }

    public string Summary()
    {
        lock (_gate)
        {
            var count = _in + _out;
            var text = count == 0 ? "没有看到 URB"
                : $"URB {count} 个（读 {_in}，写 {_out}），平均 {_totalMs / count:0.00} ms，最长 {_maxMs:0.00} ms，数据 {_bytes} 字节";
            text += $"；撤回 {_unlinks} 个，未回应 {_pending.Count} 个";
            return _stopped is null ? text : $"{text}；统计停止：{_stopped}";
        }
    }

    private void Header(Side side)
    {
        var header = side.Header;
        var command = U32(header, 0);
        var sequence = U32(header, 4);
        var packets = U32(header, 32);
        // number_of_packets outside 1..1024 counts as no isochronous descriptors. Otherwise each
        // packet adds IsoDescriptorSize bytes after the data.
        var iso = packets is > 0 and <= 1024 ? packets * (long)UsbIpOpeningCapture.IsoDescriptorSize : 0;
        switch (command)
        {
            case UsbIpOpeningCapture.CmdSubmit:
                var isIn = U32(header, 12) == 1;
                if (_pending.Count >= 1024) _stopped = "没等到回应的请求太多";
                _pending[sequence] = (Stopwatch.GetTimestamp(), isIn);
                // OUT submits carry transfer_buffer_length bytes of data after the header, and IN
                // submits carry none. Example: an OUT of 64 bytes with no iso skips 64.
                side.Skip = (isIn ? 0 : U32(header, 24)) + iso;
                break;
            case UsbIpOpeningCapture.RetSubmit:
                var known = _pending.Remove(sequence, out var pending);
                // Replies carry actual_length bytes only for IN transfers, and the direction comes
                // from the pending submit.
                side.Skip = (known && pending.IsIn ? U32(header, 24) : 0) + iso;
                if (!known) break;
                var ms = Stopwatch.GetElapsedTime(pending.At).TotalMilliseconds;
                if (pending.IsIn) _in++; else _out++;
                _bytes += U32(header, 24);
                _totalMs += ms;
                _maxMs = Math.Max(_maxMs, ms);
                break;
            case UsbIpOpeningCapture.CmdUnlink:
                _unlinks++;
                // Offset 20 holds the sequence number of the URB being unlinked. The matching
                // RET_UNLINK drops that URB from pending without timing it.
                _unlinking[sequence] = U32(header, 20);
                break;
            case UsbIpOpeningCapture.RetUnlink:
                if (_unlinking.Remove(sequence, out var unlinked)) _pending.Remove(unlinked);
                break;
            default:
                _stopped = $"出现了不认识的命令 {command:X8}";
                break;
        }
    }

    private static uint U32(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset, 4));

    /// <summary>
    /// Per-direction parser state: bytes still to skip, header size needed next, and how much of it
    /// is filled.
    /// </summary>
    private sealed class Side(long skip, int need)
    {
        public readonly byte[] Header = new byte[HeaderSize];
        public long Skip = skip;
        public int Need = need, Filled;
    }
}
