/*
 * Builds an encrypted, reliable, ordered byte stream between two peers over one IPv4 UDP socket.
 * ConnectAsync binds the socket and asks the optional STUN server for the public mapping. It
 * publishes local and mapped candidates through the caller's callback, then probes the peer's
 * candidates every 200 ms until DirectUdpStream reports the first authenticated reply.
 * DirectUdpStream runs a receive loop and a 20 ms timer loop. Under one lock they share the
 * sequence counters, the unacknowledged segments, the reorder buffer and the nonce counter. Start
 * runs after the STUN lookup and before any Probe, because it fixes the nonce prefix and begins
 * reading the same socket.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ValriVo.Infrastructure.Direct;

/// <summary>
/// Inputs for one connection attempt. Both peers need the same Key and opposite IsHost values; with
/// equal direction bytes each side would drop the other's packets as its own.
/// </summary>
public sealed class DirectPeerOptions
{
    public bool IsHost { get; init; }
    public Guid DiagnosticSessionId { get; init; }
    /// <summary>
    /// AES-GCM key shared by both peers. The AesGcm constructor rejects lengths other than 16, 24
    /// or 32 bytes, and that error surfaces from ConnectAsync.
    /// </summary>
    public required byte[] Key { get; init; }
    public IPEndPoint? Stun { get; init; }
    public bool IncludeLoopback { get; init; }
    /// <summary>
    /// Receives candidates as "a.b.c.d:port" strings. The STUN mapping comes first when it differs
    /// from every local candidate.
    /// </summary>
    public required Func<IReadOnlyList<string>, CancellationToken, Task> PublishCandidates { get; init; }
    /// <summary>
    /// A null result means the peer has not published yet, and WaitForPeerAsync calls it again
    /// until it gets a list or the token is cancelled.
    /// </summary>
    public required Func<CancellationToken, Task<IReadOnlyList<string>?>> WaitForPeerCandidates { get; init; }
}

/// <summary>主机和客户端共用的点对点直连：一条可靠、有序、加密的字节流。</summary>
public sealed class DirectPeer : IAsyncDisposable
{
    internal static readonly IPEndPoint Anywhere = new(IPAddress.Any, 0);

    private DirectPeer(Stream stream)
    {
        Stream = stream;
    }

    public Stream Stream { get; }

    /// <summary>
    /// Runs DirectUdpStream.DisposeAsync, which queues FIN and waits up to about a second before
    /// closing the socket.
    /// </summary>
    public ValueTask DisposeAsync() => Stream.DisposeAsync();

    /// <summary>
    /// 一个 UDP 口：STUN 问出公网落点，发布本机候选，拿到对端候选后两边互相探测，先收到对端认证回应的那条路就是直连。
    /// 没有通路就一直试到 <paramref name="cancellationToken"/> 取消。
    /// </summary>
    public static async Task<DirectPeer?> ConnectAsync(DirectPeerOptions options, ILogger logger,
        CancellationToken cancellationToken)
    {
        var session = options.DiagnosticSessionId;
        // IPv4 only, matching Parse and LocalAddresses, which drop every other address family.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        DirectUdpStream? path = null;
        Task<IPEndPoint[]>? waiting = null;
        // A linked source lets the finally block stop the candidate wait without cancelling the
        // caller's token.
        using var stopWaiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // Created before Bind, so an invalid key throws into the catch while path is still
            // null, and the catch disposes the socket alone.
            path = new DirectUdpStream(socket, new AesGcm(options.Key, DirectUdpStream.TagSize), options.IsHost);
            socket.Bind(Anywhere);
            var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            var mapped = options.Stun is { } stun ? await StunAsync(socket, stun, cancellationToken) : null;
            if (options.Stun is not null && mapped is null)
                logger.LogInformation("STUN 没有回应，只用本机候选 Session={SessionId}", session);
            // Started only after STUN returns, so the receive loop does not consume the STUN reply
            // arriving on the same socket.
            path.Start();
            List<string> candidates = [.. LocalAddresses(options.IncludeLoopback).Select(address => $"{address}:{port}")];
            if (mapped is not null && !candidates.Contains(mapped.ToString())) candidates.Insert(0, mapped.ToString());
            await options.PublishCandidates(candidates, cancellationToken);
            logger.LogInformation("直连候选已发布 Session={SessionId} 主机端={IsHost} 候选={Candidates}",
                session, options.IsHost, string.Join(",", candidates));
            // Started after publishing, so the peer can already see our candidates while we wait
            // for theirs.
            waiting = WaitForPeerAsync(options, stopWaiting.Token);
            IPEndPoint[] targets = [];
            while (!path.Established.IsCompleted)
            {
                // Targets are taken once, when the wait finishes, and a faulted wait rethrows here
                // into the catch. If no candidate parses, targets stays empty, and establishment
                // can then only come from packets the peer sends first.
                if (targets.Length == 0 && waiting.IsCompleted) targets = await waiting;
                foreach (var target in targets) path.Probe(target);
                // Waits at most 200 ms per round. A cancelled delay completes without throwing
                // inside WhenAny, so the next line turns cancellation into an exception.
                await Task.WhenAny(path.Established, Task.Delay(200, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
            }

            logger.LogInformation("直连已建立 Session={SessionId} 对端={Peer}", session, path.Established.Result);
            return new DirectPeer(path);
        }
        catch
        {
            // path.Dispose also disposes the socket and the AesGcm. The socket is disposed
            // separately for the case where path was never created.
            path?.Dispose();
            socket.Dispose();
            throw;
        }
        finally
        {
            await stopWaiting.CancelAsync();
            // Reads the abandoned task's Exception, so its cancellation or fault counts as
            // observed.
            _ = waiting?.ContinueWith(static task => task.Exception, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Loops until the callback returns a list. Candidates that fail Parse are dropped, so the
    /// result can be empty.
    /// </summary>
    private static async Task<IPEndPoint[]> WaitForPeerAsync(DirectPeerOptions options, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await options.WaitForPeerCandidates(cancellationToken) is { } candidates)
                return [.. candidates.Select(Parse).OfType<IPEndPoint>()];
        }
    }

    /// <summary>只认 IPv4 的 “a.b.c.d:端口”；别的候选（比如插在最前面的 link 候选）跳过。</summary>
    private static IPEndPoint? Parse(string candidate) =>
        candidate.Count(c => c == '.') == 3 && IPEndPoint.TryParse(candidate, out var endPoint)
        && endPoint.AddressFamily == AddressFamily.InterNetwork && endPoint.Port != 0 ? endPoint : null;

    /// <summary>
    /// Collects every IPv4 unicast address on interfaces not reported Down. Loopback is excluded
    /// here and re-added once only when requested, and Distinct removes addresses shared by several
    /// interfaces.
    /// </summary>
    private static IEnumerable<IPAddress> LocalAddresses(bool includeLoopback)
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus != OperationalStatus.Down)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
        return (includeLoopback ? addresses.Append(IPAddress.Loopback) : addresses).Distinct();
    }

    /// <summary>RFC 5389 绑定请求，读回应里的 XOR-MAPPED-ADDRESS；试三次，每次等半秒。</summary>
    private static async Task<IPEndPoint?> StunAsync(Socket socket, IPEndPoint server, CancellationToken cancellationToken)
    {
        // 20-byte header: type 0x0001 (Binding Request, set by the next line), length 0, magic
        // cookie, then a 12-byte random transaction id.
        var request = new byte[20];
        request[1] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), 0x2112A442);
        RandomNumberGenerator.Fill(request.AsSpan(8));
        var buffer = new byte[576];
        // Up to three sends with a 500 ms window each, so a silent server costs about 1.5 seconds.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await socket.SendToAsync(request, SocketFlags.None, server, cancellationToken);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(500);
            // The window timeout only moves on to the next attempt, while cancellation of the
            // caller's token propagates. A ConnectionReset, which Windows reports after an ICMP
            // unreachable, is also skipped.
            try
            {
                while (true)
                {
                    // Keeps reading within the window and ignores datagrams that are not a
                    // matching Binding Success.
                    var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, Anywhere, wait.Token);
                    if (Mapped(buffer.AsSpan(0, received.ReceivedBytes), request) is { } mapped) return mapped;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset) { }
        }

        return null;
    }

    private static IPEndPoint? Mapped(ReadOnlySpan<byte> answer, ReadOnlySpan<byte> request)
    {
        // Requires type 0x0101 (Binding Success) and, in bytes 4 to 19, the same cookie and
        // transaction id as the request.
        if (answer.Length < 20 || answer[0] != 1 || answer[1] != 1 || !answer[4..20].SequenceEqual(request[4..20])) return null;
        for (var at = 20; at + 4 <= answer.Length;)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(answer[(at + 2)..]);
            var value = answer.Slice(at + 4, Math.Min(length, answer.Length - at - 4));
            // 0x0020 is XOR-MAPPED-ADDRESS. Family byte 1 means IPv4, and the value needs at least
            // 8 bytes for family, port and address.
            if (BinaryPrimitives.ReadUInt16BigEndian(answer[at..]) == 0x0020 && value.Length >= 8 && value[1] == 1)
            {
                Span<byte> address = stackalloc byte[4];
                for (var i = 0; i < 4; i++) address[i] = (byte)(value[4 + i] ^ request[4 + i]);
                // The address bytes are XORed with the cookie in request bytes 4 to 7, and the
                // port with its top 16 bits. Example: a wire port of 0xEF12 gives 0xEF12 ^ 0x2112
                // = 0xCE00, which is port 52736.
                return new IPEndPoint(new IPAddress(address), BinaryPrimitives.ReadUInt16BigEndian(value[2..]) ^ 0x2112);
            }

            // Values are padded to 4 bytes: a length of 5 advances 4 + 8 = 12 bytes.
            at += 4 + (length + 3) / 4 * 4;
        }

        return null;
    }
}

/// <summary>
/// UDP 上的可靠有序字节流。包 = 随机数（方向 1 字节 + 本端随机 7 字节 + 计数 4 字节，不重复）+ AES-GCM 密文 + 标签；
/// 明文 = 种类 + 序号 + 数据。确认包带累计序号和刚收到的那一号；乱序暂存，按 RTT 超时重传，发送窗口；
/// FIN 也占一个序号，对端读到它就是流结束。认证不过的包一律丢掉。
/// </summary>
internal sealed class DirectUdpStream(Socket socket, AesGcm aes, bool isHost) : Stream
{
    public const int TagSize = 16;
    /// <summary>
    /// Each data segment carries at most 1200 payload bytes, and at most 128 segments stay
    /// unacknowledged, roughly 150 KB in flight.
    /// </summary>
    private const int NonceSize = 12, SegmentSize = 1200, Window = 128;

    private readonly object _gate = new();
    /// <summary>
    /// Byte 0 is the direction, bytes 1 to 7 are random per stream, and bytes 8 to 11 hold the
    /// big-endian packet counter.
    /// </summary>
    private readonly byte[] _nonce = new byte[NonceSize];
    private readonly Dictionary<uint, Segment> _unacked = [];
    /// <summary>
    /// Reorder buffer of received segments not yet deliverable; a null value stands for FIN.
    /// </summary>
    private readonly Dictionary<uint, byte[]?> _ahead = [];
    private readonly Channel<byte[]> _inbox = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<IPEndPoint> _established = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced after every ack, so a writer blocked on a full window waits on the task that was
    /// current when it checked.
    /// </summary>
    private TaskCompletionSource _acked = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by the first authenticated packet that is not a Probe. Retransmits and heartbeats go to
    /// this endpoint.
    /// </summary>
    private IPEndPoint? _peer;
    /// <summary>
    /// _nextSequence is the next number to assign, _sendBase the oldest unacknowledged, _expected
    /// the next to deliver. All wrap as uint and are compared through differences.
    /// </summary>
    private uint _nextSequence, _sendBase, _expected;
    private uint _counter;
    private long _heardAt, _sentAt;
    private double _rttMs = 200;
    private Exception? _failure;
    private ReadOnlyMemory<byte> _current;
    private bool _finQueued, _disposed;

    private enum Kind : byte { Probe, ProbeAck, Data, Fin, Ack }

    public Task<IPEndPoint> Established => _established.Task;

    public void Start()
    {
        // Opposite direction bytes keep the two peers' nonces apart under the shared key. They
        // also let the receiver drop its own packets when they are reflected back.
        _nonce[0] = isHost ? (byte)1 : (byte)2;
        RandomNumberGenerator.Fill(_nonce.AsSpan(1, 7));
        _ = ReceiveLoopAsync();
        _ = TimerLoopAsync();
    }

    public void Probe(IPEndPoint target)
    {
        lock (_gate) Send(target, [(byte)Kind.Probe]);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // A new payload is taken only when the previous one is used up. After FIN the channel is
        // empty and completed, so 0 marks end of stream, and a failure passed to Fail surfaces as
        // its exception.
        if (_current.IsEmpty)
        {
            if (!await _inbox.Reader.WaitToReadAsync(cancellationToken) || !_inbox.Reader.TryRead(out var next)) return 0;
            _current = next;
        }

        // One call returns bytes from one payload only: a 1200-byte payload read with a 500-byte
        // buffer yields 500, 500, then 200.
        var count = Math.Min(buffer.Length, _current.Length);
        _current.Span[..count].CopyTo(buffer.Span);
        _current = _current[count..];
        return count;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (buffer.Length > 0)
        {
            Task acked;
            lock (_gate)
            {
                if (_failure is not null) throw new IOException(_failure.Message, _failure);
                // Queues segments while fewer than 128 are outstanding. The method returns once
                // everything is queued and sent once, not once acknowledged, and the unsigned
                // difference stays right across wraparound.
                if (_nextSequence - _sendBase < Window)
                {
                    var take = Math.Min(SegmentSize, buffer.Length);
                    Queue(Kind.Data, buffer.Span[..take]);
                    buffer = buffer[take..];
                    continue;
                }

                // Captured under the lock, so an ack that arrives after the window check still
                // completes this task and wakes the writer.
                acked = _acked.Task;
            }

            await acked.WaitAsync(cancellationToken);
        }
    }

    /// <summary>先发 FIN，最多等一秒让对端确认收完，再关口。</summary>
    public override async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // FIN goes out once, and only with a peer and no failure. It takes a sequence number,
            // so it is retransmitted like data.
            if (_failure is null && _peer is not null && !_finQueued)
            {
                _finQueued = true;
                Queue(Kind.Fin, []);
            }
        }

        // 50 checks 20 ms apart bound the wait for acknowledgements to about one second; the
        // stream closes either way.
        for (var i = 0; i < 50; i++)
        {
            lock (_gate) if (_unacked.Count == 0 || _failure is not null) break;
            await Task.Delay(20);
        }

        Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Fail completes the inbox, releases blocked writers and stops both loops before the
            // socket and AES key are released. The receive loop checks _disposed under the same
            // lock, so it cannot decrypt with a disposed AesGcm.
            Fail(new IOException("直连已关闭。"));
            socket.Dispose();
            aes.Dispose();
        }

        base.Dispose(disposing);
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[2048];
        var plain = new byte[2048];
        while (true)
        {
            SocketReceiveFromResult received;
            // ConnectionReset and MessageSize only skip that datagram. Any other error, including
            // cancellation by _stop or a disposed socket, ends the loop.
            try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, DirectPeer.Anywhere, _stop.Token); }
            catch (SocketException exception) when (exception.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize) { continue; }
            catch (Exception) { return; }

            // 太短的、自己方向的（被反射回来的）包不看。
            var length = received.ReceivedBytes - NonceSize - TagSize;
            // length is the plaintext size: a 29-byte probe leaves 29 - 12 - 16 = 1 byte, the
            // minimum accepted.
            if (length < 1 || buffer[0] == _nonce[0]) continue;
            lock (_gate)
            {
                if (_disposed) return;
                // The ciphertext follows the nonce and the tag ends the datagram. A packet that
                // fails authentication is dropped before any state changes.
                try { aes.Decrypt(buffer.AsSpan(0, NonceSize), buffer.AsSpan(NonceSize, length), buffer.AsSpan(NonceSize + length, TagSize), plain.AsSpan(0, length)); }
                catch (CryptographicException) { continue; }

                Handle((IPEndPoint)received.RemoteEndPoint, plain.AsSpan(0, length));
            }
        }
    }

    private void Handle(IPEndPoint from, ReadOnlySpan<byte> plain)
    {
        // Any authenticated packet, probes included, restarts the 15-second silence limit.
        _heardAt = Stopwatch.GetTimestamp();
        var kind = (Kind)plain[0];
        if (kind == Kind.Probe)
        {
            // Probes are answered to whichever address sent them and do not set the peer, so both
            // sides can probe every candidate.
            Send(from, [(byte)Kind.ProbeAck]);
            return;
        }

        // 探测回应和数据都证明这条路两头通。
        if (_peer is null) _established.TrySetResult(_peer = from);
        if (plain.Length < 5) return;
        var number = BinaryPrimitives.ReadUInt32BigEndian(plain[1..]);
        if (kind == Kind.Ack)
        {
            // An Ack carries the peer's next expected number and the number it just received.
            if (plain.Length >= 9) Acknowledge(number, BinaryPrimitives.ReadUInt32BigEndian(plain[5..]));
            return;
        }

        // Accepts numbers from _expected up to 255 ahead, and TryAdd ignores copies already
        // buffered. Example: with _expected 10, number 12 waits here until 10 and 11 arrive.
        if ((int)(number - _expected) is >= 0 and < Window * 2)
            _ahead.TryAdd(number, kind == Kind.Fin ? null : plain[5..].ToArray());
        // Delivers the longest consecutive run starting at _expected; a FIN completes the inbox
        // instead of adding data.
        while (_ahead.Remove(_expected, out var data))
        {
            _expected++;
            if (data is null) _inbox.Writer.TryComplete();
            else _inbox.Writer.TryWrite(data);
        }

        // Every data or FIN packet is acknowledged, duplicates and out-of-range numbers included,
        // so a sender whose ack was lost stops retransmitting.
        SendAck(from, number);
    }

    private void Acknowledge(uint next, uint got)
    {
        // RTT is sampled only from segments sent once, because a retransmitted segment cannot tell
        // which copy was answered. The average keeps 7/8 of the old value: 200 ms with a 100 ms
        // sample gives 187.5 ms.
        if (_unacked.Remove(got, out var segment) && segment.Tries == 1)
            _rttMs = _rttMs * 0.875 + Stopwatch.GetElapsedTime(segment.SentAt).TotalMilliseconds * 0.125;
        while ((int)(next - _sendBase) > 0 && _sendBase != _nextSequence) _unacked.Remove(_sendBase++);
        // Wakes writers waiting on a full window and installs a fresh task for the next wait.
        _acked.TrySetResult();
        _acked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task TimerLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                lock (_gate)
                {
                    if (_peer is null || _failure is not null) continue;
                    if (Stopwatch.GetElapsedTime(_heardAt) > TimeSpan.FromSeconds(15))
                    {
                        Fail(new IOException("直连对端长时间没有回应，连接已断开。"));
                        return;
                    }

                    // The base timeout is twice the RTT plus 20 ms, clamped to 50..2000. The
                    // initial 200 ms RTT gives 420 ms.
                    var timeout = Math.Clamp(_rttMs * 2 + 20, 50, 2000);
                    foreach (var segment in _unacked.Values)
                    {
                        // Backoff doubles per try up to 8 times the base: with 420 ms, tries 1 to
                        // 4 wait 420, 840, 1680 and 3360 ms.
                        if (Stopwatch.GetElapsedTime(segment.SentAt).TotalMilliseconds > timeout * (1 << Math.Min(segment.Tries - 1, 3)))
                            Transmit(segment);
                    }

                    // 空闲时每秒一个确认包当心跳，也让 NAT 映射保持住。
                    if (Stopwatch.GetElapsedTime(_sentAt) > TimeSpan.FromSeconds(1)) SendAck(_peer, _expected - 1);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Queue(Kind kind, ReadOnlySpan<byte> payload)
    {
        // Plaintext layout is the kind byte, a 4-byte big-endian sequence number, then the
        // payload. Callers hold _gate.
        var plain = new byte[5 + payload.Length];
        plain[0] = (byte)kind;
        BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(1), _nextSequence);
        payload.CopyTo(plain.AsSpan(5));
        var segment = new Segment(plain);
        _unacked[_nextSequence++] = segment;
        Transmit(segment);
    }

    private void Transmit(Segment segment)
    {
        segment.SentAt = Stopwatch.GetTimestamp();
        segment.Tries++;
        Send(_peer!, segment.Plain);
    }

    private void SendAck(IPEndPoint target, uint got)
    {
        // Nine bytes: the kind, the cumulative _expected, then the number being acknowledged.
        Span<byte> plain = [(byte)Kind.Ack, 0, 0, 0, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt32BigEndian(plain[1..], _expected);
        BinaryPrimitives.WriteUInt32BigEndian(plain[5..], got);
        Send(target, plain);
    }

    private void Send(IPEndPoint target, ReadOnlySpan<byte> plain)
    {
        var packet = new byte[NonceSize + plain.Length + TagSize];
        // The counter advances before every packet, probes and acks included, so each packet gets
        // a fresh nonce value.
        BinaryPrimitives.WriteUInt32BigEndian(_nonce.AsSpan(8), ++_counter);
        _nonce.CopyTo(packet, 0);
        // The nonce travels in the clear ahead of the ciphertext so the receiver can decrypt. GCM
        // ciphertext has the same length as the plaintext.
        aes.Encrypt(_nonce, plain, packet.AsSpan(NonceSize, plain.Length), packet.AsSpan(NonceSize + plain.Length));
        _sentAt = Stopwatch.GetTimestamp();
        // 某个候选走不通不要紧；数据包丢了由重传补上。
        try { socket.SendTo(packet, SocketFlags.None, target); }
        catch (SocketException) { }
    }

    private void Fail(Exception failure)
    {
        // The first failure is kept, and writers wrap it in their IOException.
        _failure ??= failure;
        _inbox.Writer.TryComplete(failure);
        // Releases writers blocked on a full window, so they re-check and throw.
        _acked.TrySetResult();
        _stop.Cancel();
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// The synchronous Read and Write block on the async versions.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    private sealed class Segment(byte[] plain)
    {
        public readonly byte[] Plain = plain;
        public long SentAt;
        public int Tries;
    }
}
