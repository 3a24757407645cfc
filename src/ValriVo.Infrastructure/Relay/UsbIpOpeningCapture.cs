/*
 * Watches both directions of a relayed USB/IP connection without changing them. It reassembles the
 * import reply, then each command and reply frame, to log the device and its request/reply
 * exchanges. Each direction has its own Framer, which splits the stream into 48-byte headers plus
 * a payload whose length is worked out from header fields. Submitted requests wait in a table
 * keyed by sequence number until their reply arrives, and finished exchanges go to an
 * IUsbIpCaptureSink, with identical consecutive ones folded into a repeat count. One lock guards
 * all state across Observe, Dispose and the deadline timer, and once capture finishes every later
 * call returns without touching the stream state.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace ValriVo.Infrastructure.Relay;

/// <summary>
/// 在 USB 转发线上认出“这次导入到底放行了几笔设备请求”。流本身还是原样转发。
/// 只看第一次导入，停在第一笔不认识的东西上。
/// </summary>
public sealed class UsbIpOpeningCapture : IRelayStreamObserver, IDisposable
{
    /// <summary>
    /// Ready-made limit sets; ToText and TryCreateFile fall back to ResearchLimits when no limits
    /// are passed.
    /// </summary>
    public static readonly UsbIpCaptureLimits ResearchLimits = new(400, TimeSpan.FromMinutes(5), 256);
    public static readonly UsbIpCaptureLimits SampleLimits = new(64, TimeSpan.FromSeconds(8), 256);

    /// <summary>
    /// Command and reply headers are both 48 bytes. The import reply is an 8-byte header followed,
    /// on success, by a 312-byte device block, and each isochronous packet descriptor adds 16 bytes
    /// of payload.
    /// </summary>
    internal const int HeaderSize = 48;
    internal const int ImportReplyHeaderSize = 8;
    internal const int ImportReplyDeviceSize = 312;
    internal const int IsoDescriptorSize = 16;
    /// <summary>
    /// Cap on requests still waiting for a reply; reaching it ends the capture in Remember.
    /// </summary>
    private const int MaxPending = 256;

    internal const uint CmdSubmit = 1;
    internal const uint CmdUnlink = 2;
    internal const uint RetSubmit = 3;
    internal const uint RetUnlink = 4;

    private readonly IUsbIpCaptureSink _sink;
    private readonly UsbIpCaptureLimits _limits;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Sequence number of each submitted request mapped to what it carried; an entry leaves when
    /// its reply or a successful unlink arrives.
    /// </summary>
    private readonly Dictionary<uint, Pending> _pending = new();
    /// <summary>
    /// Sequence number of each unlink command mapped to the sequence number it cancels.
    /// </summary>
    private readonly Dictionary<uint, uint> _unlinking = new();
    private readonly List<byte> _importReply = [];
    private readonly Framer _client;
    private readonly Framer _provider;
    /// <summary>
    /// Starts at the 8 header bytes, then becomes 312 for the device block once the header shows
    /// success.
    /// </summary>
    private int _importReplyRemaining = ImportReplyHeaderSize;
    private bool _importReplyRead;
    private long _startedAt;
    private ITimer? _deadline;
    /// <summary>
    /// Newest exchange, held back so that an identical following one can be folded into its Repeats
    /// instead of being written again.
    /// </summary>
    private UsbIpExchange? _last;
    /// <summary>
    /// Counts distinct exchanges only; folded repeats do not add to it.
    /// </summary>
    private int _records;
    private bool _done;

    public UsbIpOpeningCapture(IUsbIpCaptureSink sink, UsbIpCaptureLimits limits, TimeProvider? time = null)
    {
        _sink = sink;
        _limits = limits;
        _time = time ?? TimeProvider.System;
        // Each Framer keeps at most MaxDataBytes of every payload.
        _client = new Framer(limits.MaxDataBytes);
        _provider = new Framer(limits.MaxDataBytes);
    }

    /// <summary>输出到文本。</summary>
    public static UsbIpOpeningCapture ToText(TextWriter writer, string title, UsbIpCaptureLimits? limits = null,
        TimeProvider? time = null)
    {
        // A null limits resolves to ResearchLimits for both the sink's header line and the
        // capture; a null time is left for the constructor to resolve.
        return new UsbIpOpeningCapture(new UsbIpCaptureTextSink(writer, title, limits ?? ResearchLimits,
            time ?? TimeProvider.System), limits ?? ResearchLimits, time);
    }

    /// <summary>
    /// 试着在日志目录里开一个抓取文件。建不起来就返回 null（抓取只用于诊断，不影响正常使用）。
    /// </summary>
    public static UsbIpOpeningCapture? TryCreateFile(string directory, string title, TimeProvider? time = null)
    {
        // Only I/O and permission failures turn into null; any other exception propagates to the
        // caller.
        try
        {
            Directory.CreateDirectory(directory);
            var clock = time ?? TimeProvider.System;
            // The name carries the local time to the second, so two captures in the same second
            // share a name and FileMode.Create truncates the first one.
            var name = Path.Combine(directory,
                "usb-" + clock.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            // FileShare.Read lets the log be read while it is written, and the UTF-8 encoding
            // writes a byte-order mark.
            var writer = new StreamWriter(new FileStream(name, FileMode.Create, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(true));
            return ToText(writer, title, time: clock);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Observe(RelayStreamDirection direction, ReadOnlySpan<byte> bytes)
    {
        lock (_gate)
        {
            if (_done)
            {
                return;
            }

            // 等导入放行之后时钟才启动。
            if (_importReplyRead && _time.GetElapsedTime(_startedAt) > _limits.MaxDuration)
            {
                // The timer normally ends the capture; this check also ends it here if the limit
                // has already passed before the timer callback gets the lock.
                Finish("到时间了");
                return;
            }

            if (direction == RelayStreamDirection.ClientToProvider)
            {
                ReadClient(bytes);
            }
            else
            {
                ReadProvider(bytes);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (!_done)
            {
                Finish("连接结束");
            }
        }
    }

    private void ReadClient(ReadOnlySpan<byte> bytes)
    {
        // The loop keeps running with no bytes left while a frame is Completed, so a header-only
        // frame (Expect(0)) is finished and reset in the same call.
        while (!_done && (bytes.Length > 0 || _client.Completed))
        {
            // False means the input ran out mid-header or mid-payload; the loop condition then
            // exits, and the Framer resumes on the next chunk.
            if (!_client.Feed(ref bytes))
            {
                continue;
            }

            var header = _client.Header;
            var command = U32(header, 0);
            // Completed only becomes true after Expect, so the branches below run when the header
            // has just filled and the payload length is still unknown.
            if (_client.Completed)
            {
                if (command == CmdSubmit)
                {
                    // Offset 12 is the direction (1 = in), 4 the sequence, 16 the endpoint, 24 the
                    // buffer length and 40 the 8-byte setup. Sent is the clipped payload, which
                    // for isochronous requests includes the trailing descriptors.
                    var isIn = U32(header, 12) == 1;
                    Remember(U32(header, 4), new Pending(ElapsedMs(),
                        (int)Math.Min(U32(header, 16), int.MaxValue),
                        isIn,
                        header.AsSpan(40, 8).ToArray(),
                        _client.Clip.ToArray(),
                        (int)(isIn ? 0 : Math.Min(U32(header, 24), int.MaxValue))));
                }

                // Clears header, clip and expected length, so the next byte starts a new header.
                _client.Reset();
            }
            else if (command == CmdUnlink)
            {
                // Offset 20 of an unlink command holds the sequence it cancels; the command has no
                // payload.
                _unlinking[U32(header, 4)] = U32(header, 20);
                _client.Expect(0);
            }
            else if (command == CmdSubmit)
            {
                // Only out requests carry data. Example: direction 0, length 100 and 3 packets
                // give Expect(100 + 48) = 148; direction 1 with no packets gives Expect(0).
                _client.Expect((U32(header, 12) == 0 ? U32(header, 24) : 0) + IsoBytes(U32(header, 32)));
            }
            else
            {
                // After an unknown command the frame boundaries can no longer be found, so capture
                // stops here.
                Finish($"发往 USB 的数据里出现了不认识的命令 {command:X8}");
            }
        }
    }

    private void ReadProvider(ReadOnlySpan<byte> bytes)
    {
        // Provider bytes feed the import reply first; whatever the same chunk has left continues
        // below as reply frames.
        while (!_done && bytes.Length > 0 && !_importReplyRead)
        {
            ReadImportReply(ref bytes);
        }

        while (!_done && (bytes.Length > 0 || _provider.Completed))
        {
            if (!_provider.Feed(ref bytes))
            {
                continue;
            }

            var header = _provider.Header;
            var command = U32(header, 0);
            if (_provider.Completed)
            {
                if (command == RetSubmit)
                {
                    // Offset 20 is the status and 24 the actual length. The unsigned status is
                    // cast to int, so 0xFFFFFFE0 becomes -32.
                    Record(U32(header, 4), (int)U32(header, 20),
                        (int)Math.Min(U32(header, 24), int.MaxValue), _provider.Clip);
                }

                _provider.Reset();
            }
            else if (command == RetUnlink)
            {
                // 撤回成功的请求不会再有 RET_SUBMIT；撤回晚了的，它的 RET_SUBMIT 已经先到。
                if (_unlinking.Remove(U32(header, 4), out var unlinked))
                {
                    // Drops the cancelled request so it neither fills the pending table nor gets
                    // matched later.
                    _pending.Remove(unlinked);
                }

                _provider.Expect(0);
            }
            else if (command == RetSubmit)
            {
                // A reply carries data only when its request was in. An unknown sequence counts as
                // out, so only its iso descriptors are read.
                var isIn = _pending.TryGetValue(U32(header, 4), out var pending) && pending.IsIn;
                _provider.Expect((isIn ? U32(header, 24) : 0) + IsoBytes(U32(header, 32)));
            }
            else
            {
                Finish($"USB 发回的数据里出现了不认识的命令 {command:X8}");
            }
        }
    }

    private void ReadImportReply(ref ReadOnlySpan<byte> bytes)
    {
        // Takes only what the current stage still needs, so the rest of the chunk stays for the
        // reply frames.
        var count = Math.Min(_importReplyRemaining, bytes.Length);
        _importReply.AddRange(bytes[..count]);
        bytes = bytes[count..];
        _importReplyRemaining -= count;
        if (_importReplyRemaining > 0)
        {
            return;
        }

        var data = _importReply.ToArray();
        if (data.Length == ImportReplyHeaderSize)
        {
            // Offset 4 of the 8-byte header is the status; a nonzero value ends the capture before
            // any device is reported.
            var status = U32(data, 4);
            if (status != 0)
            {
                Finish($"USB 共享服务拒绝了这次连接（{status}）");
                return;
            }

            // The device block is read on later calls. When the buffer reaches 8 + 312 = 320
            // bytes, the length check fails and control reaches the device branch.
            _importReplyRemaining = ImportReplyDeviceSize;
            return;
        }

        var device = data.AsSpan(ImportReplyHeaderSize);
        // From here the duration clock and timer run, and all later provider bytes are framed as
        // replies.
        _importReplyRead = true;
        _importReply.Clear();
        _startedAt = _time.GetTimestamp();
        // One-shot timer that is due after MaxDuration and has an infinite period; passing this as
        // state lets the lambda stay static.
        _deadline = _time.CreateTimer(static state => ((UsbIpOpeningCapture)state!).OnDeadline(),
            this, _limits.MaxDuration, Timeout.InfiniteTimeSpan);
        _sink.OnDevice(new UsbIpCapturedDevice(
            BinaryPrimitives.ReadUInt16BigEndian(device[300..]).ToString("X4", CultureInfo.InvariantCulture),
            BinaryPrimitives.ReadUInt16BigEndian(device[302..]).ToString("X4", CultureInfo.InvariantCulture),
            BinaryPrimitives.ReadUInt16BigEndian(device[304..]).ToString("X4", CultureInfo.InvariantCulture),
            $"{device[306]:X2}/{device[307]:X2}/{device[308]:X2}",
            device[311]));
    }

    private void OnDeadline()
    {
        // Runs on a timer thread, so it takes the same lock and rechecks _done in case Finish
        // already ran.
        lock (_gate)
        {
            if (!_done)
            {
                Finish("到时间了");
            }
        }
    }

    private void Remember(uint sequence, Pending pending)
    {
        // At 256 stored entries, any further submit ends the capture, even one whose sequence is
        // already a key.
        if (_pending.Count >= MaxPending)
        {
            Finish("没等到回应的请求太多");
            return;
        }

        _pending[sequence] = pending;
    }

    private void Record(uint sequence, int status, int actualLength, ReadOnlySpan<byte> data)
    {
        // Replies with no stored request, such as ones whose request was unlinked or never stored,
        // are ignored.
        if (!_pending.Remove(sequence, out var pending))
        {
            return;
        }

        var received = pending.IsIn ? data.ToArray() : [];
        // Identical to the held exchange in everything but time: only its counter grows, and the
        // first occurrence's AtMs is kept.
        if (_last is { } last && Same(last, pending, status, received, actualLength))
        {
            _last = last with { Repeats = last.Repeats + 1 };
            return;
        }

        // A differing exchange flushes the held one to the sink before taking its place.
        Emit();
        _last = new UsbIpExchange(pending.AtMs, pending.Endpoint, pending.IsIn, pending.Setup,
            pending.Sent, pending.SentLength, status, received, pending.IsIn ? actualLength : 0, 0);
        // Reaching the limit finishes at once, and Finish emits this last exchange; with
        // MaxRecords 64 the sink gets 64 exchanges and a count of 64.
        if (++_records >= _limits.MaxRecords)
        {
            Finish("条数到上限了");
        }
    }

    private static bool Same(UsbIpExchange last, Pending pending, int status, byte[] received, int actualLength)
    {
        // Compares every recorded field except AtMs and Repeats; sent and received data are
        // compared only as clipped.
        return last.Endpoint == pending.Endpoint && last.IsIn == pending.IsIn && last.Status == status &&
               last.SentLength == pending.SentLength && last.ReceivedLength == (pending.IsIn ? actualLength : 0) &&
               last.Setup.AsSpan().SequenceEqual(pending.Setup) && last.Sent.AsSpan().SequenceEqual(pending.Sent) &&
               last.Received.AsSpan().SequenceEqual(received);
    }

    private void Emit()
    {
        if (_last is { } exchange)
        {
            _sink.OnExchange(exchange);
        }

        _last = null;
    }

    private void Finish(string reason)
    {
        // Emits first, so the held exchange reaches the sink before OnFinished; disposing the
        // timer stops it from firing again.
        Emit();
        _done = true;
        _pending.Clear();
        _deadline?.Dispose();
        _sink.OnFinished(reason, _records);
    }

    private int ElapsedMs()
    {
        // Milliseconds since the import reply completed, capped at int.MaxValue.
        return (int)Math.Min(_time.GetElapsedTime(_startedAt).TotalMilliseconds, int.MaxValue);
    }

    private static uint IsoBytes(uint packets)
    {
        // Packet counts of 0 or above 1024 add no bytes; for example, 3 packets add 48.
        return packets is 0 or > 1024 ? 0 : packets * IsoDescriptorSize;
    }

    private static uint U32(byte[] buffer, int offset)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset, 4));
    }

    private sealed record Pending(int AtMs, int Endpoint, bool IsIn, byte[] Setup, byte[] Sent, int SentLength);

    /// <summary>
    /// 这条方向的边界看得见：先固定长度的一段，后面跟的长度来自里面几个字段。
    /// </summary>
    private sealed class Framer(int clipBytes)
    {
        private readonly byte[] _clip = new byte[clipBytes];
        private int _headerFilled;
        /// <summary>
        /// -1 means no payload length is set yet, 0 means the frame is complete, and a positive
        /// value is the payload bytes still to read.
        /// </summary>
        private long _payloadRemaining = -1;
        private int _clipLength;

        public byte[] Header { get; } = new byte[HeaderSize];

        public bool Completed => _payloadRemaining == 0;

        public ReadOnlySpan<byte> Clip => _clip.AsSpan(0, _clipLength);

        /// <summary>
        /// Returns true as soon as the header fills, so the caller can read it and call Expect;
        /// after that, returns true once the payload is used up.
        /// </summary>
        public bool Feed(ref ReadOnlySpan<byte> bytes)
        {
            if (_headerFilled < HeaderSize)
            {
                var take = Math.Min(HeaderSize - _headerFilled, bytes.Length);
                bytes[..take].CopyTo(Header.AsSpan(_headerFilled));
                _headerFilled += take;
                bytes = bytes[take..];
                return _headerFilled == HeaderSize;
            }

            if (_payloadRemaining > 0)
            {
                var take = (int)Math.Min(_payloadRemaining, bytes.Length);
                // Only the first clipBytes of a payload are kept; the rest is consumed and
                // skipped.
                var kept = Math.Min(take, _clip.Length - _clipLength);
                bytes[..kept].CopyTo(_clip.AsSpan(_clipLength));
                _clipLength += kept;
                _payloadRemaining -= take;
                bytes = bytes[take..];
            }

            return _payloadRemaining <= 0;
        }

        public void Expect(uint payload)
        {
            _payloadRemaining = payload;
        }

        public void Reset()
        {
            _headerFilled = 0;
            _payloadRemaining = -1;
            _clipLength = 0;
        }
    }
}

/// <summary>把抓到的每一笔写成文本，一行一笔。</summary>
public sealed class UsbIpCaptureTextSink : IUsbIpCaptureSink
{
    private readonly TextWriter _writer;
    private bool _closed;

    public UsbIpCaptureTextSink(TextWriter writer, string title, UsbIpCaptureLimits limits, TimeProvider time)
    {
        _writer = writer;
        // Writes the title and the limits as header lines at construction.
        Write(title);
        Write($"开始时间 {time.GetLocalNow():yyyy-MM-dd HH:mm:ss}；最多记 {limits.MaxRecords} 笔、{limits.MaxDuration.TotalSeconds:0} 秒，每笔数据只留前 {limits.MaxDataBytes} 字节。");
    }

    public void OnDevice(UsbIpCapturedDevice device)
    {
        Write($"设备 {device.Vid}:{device.Pid} 版本 {device.BcdDevice} 类别 {device.DeviceClass} 接口数 {device.InterfaceCount}");
    }

    public void OnExchange(UsbIpExchange exchange)
    {
        // 折叠发生在抓到那一刻；文件里显示的也是那一刻的时间。
        var time = "+" + (exchange.AtMs / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + "s";
        // AtMs 1234 prints as +1.234s; the repeat note below reuses this same time.
        var line = new StringBuilder(160).Append(time)
            .Append(exchange.IsIn ? " 读 " : " 写 ")
            .Append("端点").Append(exchange.Endpoint);
        // Control endpoint 0 also shows its 8-byte setup packet in hex.
        if (exchange.Endpoint == 0)
        {
            line.Append(" 请求=").Append(Convert.ToHexString(exchange.Setup));
        }

        if (!exchange.IsIn && exchange.SentLength > 0)
        {
            line.Append(" 发 ").Append(exchange.SentLength).Append(" 字节：").Append(Dump(exchange.Sent));
        }

        line.Append(" → 结果 ").Append(exchange.Status);
        if (exchange.IsIn)
        {
            line.Append(" 收 ").Append(exchange.ReceivedLength).Append(" 字节")
                .Append(exchange.ReceivedLength > 0 ? "：" + Dump(exchange.Received) : string.Empty);
        }

        Write(line.ToString());
        if (exchange.Repeats > 0)
        {
            Write($"{time} （上一笔又重复了 {exchange.Repeats} 次）");
        }
    }

    public void OnFinished(string reason, int count)
    {
        // After this line the writer is disposed, and _closed turns later writes into no-ops.
        Write($"抓取结束：{reason}。共 {count} 笔。");
        _closed = true;
        try
        {
            _writer.Dispose();
        }
        catch (IOException)
        {
        }
    }

    private void Write(string line)
    {
        if (_closed)
        {
            return;
        }

        try
        {
            _writer.WriteLine(line);
            // Flushing each line keeps everything written so far in the file if the process stops
            // mid-capture.
            _writer.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A failed write closes the sink quietly, so the capture itself keeps running.
            _closed = true;
        }
    }

    private static string Dump(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            // Shows printable ASCII as-is and everything else as '.'; for example, bytes 41 00
            // give 4100 |A.|.
            text.Append(value is >= 32 and < 127 ? (char)value : '.');
        }

        return $"{Convert.ToHexString(bytes)} |{text}|";
    }
}

/// <summary>把抓到的那一轮交给一回调。给样本测试用。</summary>
public sealed class UsbIpCaptureMemorySink(
    Action<UsbIpCapturedDevice, IReadOnlyList<UsbIpExchange>, string> onFinished) : IUsbIpCaptureSink
{
    private readonly List<UsbIpExchange> _exchanges = new();
    private UsbIpCapturedDevice? _device;

    public void OnDevice(UsbIpCapturedDevice device)
    {
        _device = device;
    }

    public void OnExchange(UsbIpExchange exchange)
    {
        _exchanges.Add(exchange);
    }

    public void OnFinished(string reason, int count)
    {
        // The callback runs only when a device was reported and at least one exchange arrived; the
        // reason-only finish and the count are not passed on.
        if (_device != null && _exchanges.Count > 0)
        {
            onFinished(_device, _exchanges.ToArray(), reason);
        }
    }
}

/// <summary>把数据流交给几个观察者。一个炸了不影响另一个，也不影响转发。</summary>
public sealed class RelayStreamObservers(params IRelayStreamObserver[] observers)
    : IRelayStreamObserver, IRelayStreamWriteObserver
{
    public void Observe(RelayStreamDirection direction, ReadOnlySpan<byte> bytes)
    {
        foreach (var observer in observers)
        {
            try
            {
                // Every observer gets the same span; an exception from one is swallowed so the
                // rest still run.
                observer.Observe(direction, bytes);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>写本身的耗时。旁观者各自炸了都不影响转发。</summary>
    public void ObserveWrite(RelayStreamDirection direction, long startedAt)
    {
        foreach (var observer in observers)
        {
            // Only observers that also implement IRelayStreamWriteObserver receive write timings.
            if (observer is not IRelayStreamWriteObserver write)
            {
                continue;
            }

            try
            {
                write.ObserveWrite(direction, startedAt);
            }
            catch (Exception)
            {
            }
        }
    }
}
