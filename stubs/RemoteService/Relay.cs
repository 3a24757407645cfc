// Stand-in for the ValriVo service (a server that commands other machines, with SMS sign-in and ad services inside);
// the real service is not in this repository. This file is its WebSocket relay: a host leg and a client leg of one session.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ValriVo.Contracts;

namespace ValriVo.RemoteService;

/// <summary>一个会话的中转：两条腿各有一个待发队列，对方腿未到时发来的字节先留在队列里。</summary>
internal sealed class RelayPair
{
    private readonly Channel<byte[]> _toHost = Channel.CreateUnbounded<byte[]>();
    private readonly Channel<byte[]> _toClient = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource _abort = new();
    private int _closed;

    public bool HostJoined { get; set; }
    public bool ClientJoined { get; set; }
    public bool IsClosed => Volatile.Read(ref _closed) == 1;

    /// <summary>关闭两条腿：各自发完已排队的字节后发送关闭帧，5 秒内没有关完的直接断开。</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }
        _toHost.Writer.TryComplete();
        _toClient.Writer.TryComplete();
        _abort.CancelAfter(TimeSpan.FromSeconds(5));
    }

    public static async Task AcceptAsync(HttpContext context, ServiceState state)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            throw new ApiException(400, "websocket_required", "中转只接受 WebSocket 连接。");
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var (relay, host, error) = state.JoinRelay(await ReadTokenAsync(socket, context.RequestAborted));
        if (relay is null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(error, JsonSerializerOptions.Web), WebSocketMessageType.Text, true, timeout.Token);
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, error!.Code, timeout.Token);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
            return;
        }
        try
        {
            await socket.SendAsync("ok"u8.ToArray(), WebSocketMessageType.Text, true, context.RequestAborted);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            relay.Close();
            return;
        }
        await relay.RunLegAsync(socket, host);
    }

    private static async Task<string?> ReadTokenAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var length = 0;
        try
        {
            while (length < buffer.Length)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(length), cancellationToken);
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    return null;
                }
                length += result.Count;
                if (result.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(buffer, 0, length).Trim();
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        return null;
    }

    private async Task RunLegAsync(WebSocket socket, bool host)
    {
        var (inbound, outbound) = host ? (_toHost, _toClient) : (_toClient, _toHost);
        var receiving = ReceiveAsync(socket, outbound.Writer);
        try
        {
            await foreach (var data in inbound.Reader.ReadAllAsync(_abort.Token))
            {
                await socket.SendAsync(data, WebSocketMessageType.Binary, true, _abort.Token);
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "relay closed", _abort.Token);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        Close();
        await receiving;
    }

    private async Task ReceiveAsync(WebSocket socket, ChannelWriter<byte[]> outbound)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, _abort.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                outbound.TryWrite(buffer[..result.Count]);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        Close();
    }
}
