/*
 * Tests the relay building blocks over real loopback TCP pairs and memory streams. The host proxy
 * must fall back to the relay when no direct peer is found and pass the client's import request on
 * to the local usbipd unchanged. The import guard, the time-limited stream pump and the opening
 * capture are each driven with hand-built frames. ImportFrame, Submit, Returned and Unlink lay out
 * big-endian USB/IP import and URB headers; RelayTransportTests reuses Submit and Unlink.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ValriVo.Infrastructure.Relay;

namespace ValriVo.Tests;

public class RelayRulesTests
{
    /// <summary>
    /// A 40-byte USB/IP import request: version 0x0111 and code 0x8003 first, status left zero, and
    /// the bus id written as ASCII into the 32-byte field at offset 8.
    /// </summary>
    internal static byte[] ImportFrame(string busId)
    {
        var frame = new byte[40];
        BinaryPrimitives.WriteUInt16BigEndian(frame, 0x0111);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), 0x8003);
        Encoding.ASCII.GetBytes(busId).CopyTo(frame, 8);
        return frame;
    }

    /// <summary>
    /// Returns both ends of one connected loopback TCP socket; the listener is stopped once the
    /// single connection has been accepted.
    /// </summary>
    private static async Task<(Stream Near, Stream Far)> PairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var near = new TcpClient();
        await near.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var far = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (near.GetStream(), far.GetStream());
    }

    [Fact]
    public async Task Host_proxy_falls_back_to_the_relay_and_replays_the_import_to_local_usbipd()
    {
        var (relayHost, relayClient) = await PairAsync();
        var usbipd = new TcpListener(IPAddress.Loopback, 0);
        usbipd.Start();
        // A fake usbipd that takes one 40-byte request and answers with five bytes.
        var received = Task.Run(async () =>
        {
            using var local = await usbipd.AcceptTcpClientAsync();
            var frame = new byte[40];
            await local.GetStream().ReadExactlyAsync(frame);
            await local.GetStream().WriteAsync("reply"u8.ToArray());
            return frame;
        });
        string? chosen = null;

        // The direct lookup returns null, so the proxy has to use the relay; the last callback
        // records the path it chose.
        var proxy = HostLoopbackRelayProxy.RunAsync(new RelayConnection(relayHost), _ => Task.FromResult<ValriVo.Infrastructure.Direct.DirectPeer?>(null),
            "1-1", DateTimeOffset.UtcNow.AddMinutes(1), ((IPEndPoint)usbipd.LocalEndpoint).Port, CancellationToken.None, path => chosen = path);
        await relayClient.WriteAsync(ImportFrame("1-1"));
        var reply = new byte[5];
        await relayClient.ReadExactlyAsync(reply);
        // Closing the client side ends the relay, which lets the proxy task finish.
        relayClient.Close();
        var result = await proxy;

        // The import frame reaches usbipd byte for byte as the client sent it.
        Assert.Equal(ImportFrame("1-1"), await received);
        Assert.Equal("reply"u8.ToArray(), reply);
        Assert.Equal("Relay", chosen);
        Assert.False(result.UsedDirect);
        usbipd.Stop();
    }

    [Theory]
    [InlineData("2-7", "usbip_import_busid_mismatch")]
    [InlineData(null, "usbip_import_invalid")]
    public async Task Import_guard_refuses_another_device_or_another_request(string? busId, string code)
    {
        // A null bus id gives an all-zero frame with no import version or code, which must count
        // as a different kind of request.
        var frame = busId is null ? new byte[40] : ImportFrame(busId);

        var refused = await Assert.ThrowsAsync<RelayProtocolException>(() =>
            UsbIpImportRequestGuard.ReadAndValidateAsync(new MemoryStream(frame), "1-1", CancellationToken.None));

        Assert.Equal(code, refused.Code);
    }

    [Fact]
    public async Task Pump_stops_when_the_session_expires()
    {
        var (a, b) = await PairAsync();
        var (c, d) = await PairAsync();

        var started = DateTimeOffset.UtcNow;
        await a.WriteAsync("x"u8.ToArray());
        // b already holds "x", so the pump copies one byte to c and stops at the 400 ms deadline.
        var result = await RelayStreamPump.CopyBidirectionalAsync(b, c, started.AddMilliseconds(400));
        var expired = await Assert.ThrowsAsync<RelayProtocolException>(() =>
            RelayStreamPump.CopyBidirectionalAsync(b, c, started.AddMinutes(-1)));

        Assert.Equal(1, result.ClientToProviderBytes);
        Assert.Equal("relay_session_expired", expired.Code);
        Assert.Equal((byte)'x', (byte)d.ReadByte());
    }

    [Fact]
    public async Task Opening_capture_records_the_device_and_folds_repeated_requests()
    {
        UsbIpCapturedDevice? device = null;
        IReadOnlyList<UsbIpExchange> exchanges = [];
        var reason = "";
        // The memory sink reports device, exchanges and end reason through the callback, which
        // fills the three locals.
        var capture = new UsbIpOpeningCapture(new UsbIpCaptureMemorySink((d, e, r) => (device, exchanges, reason) = (d, e, r)), UsbIpOpeningCapture.SampleLimits);

        // An import reply: 8-byte header, then the 312-byte device record; vendor and product sit
        // at 300 and 302, the device class at 306, the interface count at 311.
        var reply = new byte[8 + 312];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0111);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 0x0003);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(8 + 300), 0x096E);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(8 + 302), 0x0703);
        reply[8 + 306] = 0xFF;
        reply[8 + 311] = 1;
        capture.Observe(RelayStreamDirection.ProviderToClient, reply);
        // Three identical 18-byte IN control reads on endpoint 0, each answered in full.
        for (uint seq = 1; seq <= 3; seq++)
        {
            capture.Observe(RelayStreamDirection.ClientToProvider, Submit(seq, 18, [0x80, 6, 0, 1, 0, 0, 18, 0]));
            capture.Observe(RelayStreamDirection.ProviderToClient, [.. Returned(seq, 18), .. new byte[18]]);
        }
        // The unlink's own sequence number is seq + 1000, so it cannot collide with the submits.
        for (uint seq = 10; seq < 10 + 256; seq++) // 撤回的请求只有撤回应答，没有 RET_SUBMIT
        {
            capture.Observe(RelayStreamDirection.ClientToProvider, [.. Submit(seq, 8, new byte[8]), .. Unlink(2, seq + 1000, seq)]);
            // The unlink reply carries the unlink's sequence number and a negative status in the
            // status field.
            capture.Observe(RelayStreamDirection.ProviderToClient, Unlink(4, seq + 1000, unchecked((uint)-104)));
        }
        capture.Observe(RelayStreamDirection.ClientToProvider, Submit(4, 18, [0x80, 6, 0, 1, 0, 0, 18, 0]));
        capture.Observe(RelayStreamDirection.ProviderToClient, [.. Returned(4, 18), .. new byte[18]]);
        // Disposing ends the capture and delivers the result with the reason "connection ended".
        capture.Dispose();

        // The bcd version "0000" and the class triple come from the fields left zero and the 0xFF
        // class byte.
        Assert.Equal(new UsbIpCapturedDevice("096E", "0703", "0000", "FF/00/00", 1), device);
        var exchange = Assert.Single(exchanges);
        // The repeated reads fold into one exchange; the unlinked submits add no exchange.
        Assert.True(exchange is { Endpoint: 0, IsIn: true, ReceivedLength: 18, Repeats: 3 });
        Assert.Equal("连接结束", reason);
    }

    /// <summary>
    /// A 48-byte unlink header, or an unlink reply, depending on command; field sits at offset 20,
    /// the unlinked sequence number for a request and the status for a reply.
    /// </summary>
    internal static byte[] Unlink(uint command, uint seq, uint field)
    {
        var header = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(header, command);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), field);
        return header;
    }

    /// <summary>
    /// A 48-byte submit header with direction 1 at offset 12, the buffer length at 24, and the
    /// 8-byte setup at 40.
    /// </summary>
    internal static byte[] Submit(uint seq, uint length, byte[] setup)
    {
        var header = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(header, 1);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), length);
        setup.CopyTo(header, 40);
        return header;
    }

    /// <summary>
    /// A 48-byte submit reply header with the actual length at offset 24 and no payload; callers
    /// append the payload bytes themselves.
    /// </summary>
    internal static byte[] Returned(uint seq, uint length)
    {
        var header = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(header, 3);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), length);
        return header;
    }
}
