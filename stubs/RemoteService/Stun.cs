// Stand-in for the ValriVo service (a server that commands other machines, with SMS sign-in and ad services inside);
// the real service is not in this repository. This file is its STUN binding responder (RFC 5389) on UDP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ValriVo.RemoteService;

/// <summary>回答 STUN 绑定请求：XOR-MAPPED-ADDRESS 里是发送方的 IPv4 地址与端口。</summary>
internal sealed class StunResponder(string host, int port) : IDisposable
{
    private const uint MagicCookie = 0x2112A442;
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Parse(host), port));

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var packet = await _udp.ReceiveAsync(cancellationToken);
                if (Answer(packet.Buffer, packet.RemoteEndPoint) is { } reply)
                {
                    await _udp.SendAsync(reply, packet.RemoteEndPoint, cancellationToken);
                }
            }
            catch (SocketException)
            {
                // 对方端口不可达之类的 ICMP 回报：继续等下一个请求。
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    private static byte[]? Answer(byte[] request, IPEndPoint sender)
    {
        // An IPv6 sender gets no reply in this stub, although RFC 5389 also defines an IPv6 form
        // of XOR-MAPPED-ADDRESS with family 0x02.
        if (request.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(request) != 0x0001
            || BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)) != MagicCookie
            || sender.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }
        var reply = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
        request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
        reply[25] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(sender.Port ^ (MagicCookie >> 16)));
        var address = sender.Address.GetAddressBytes();
        for (var i = 0; i < 4; i++)
        {
            reply[28 + i] = (byte)(address[i] ^ reply[4 + i]);
        }
        return reply;
    }

    public void Dispose() => _udp.Dispose();
}
