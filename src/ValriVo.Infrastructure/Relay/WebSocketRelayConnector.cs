/*
 * Opens a client WebSocket to the relay, sends the ticket token as one text message and reads a
 * single reply. A text reply of exactly "ok" hands the socket to a binary WebSocketStream that
 * owns it. Any other reply is parsed as ApiError JSON to pick the exception code and message, and
 * the raw reply is attached. The socket is disposed on every failure, including a rejection.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValriVo.Contracts;

namespace ValriVo.Infrastructure.Relay;

/// <summary>打开 Relay 的 WebSocket：先交票据令牌，等 Relay 答 <c>ok</c>，之后二进制消息承载字节。</summary>
public static class WebSocketRelayConnector
{
    public static async Task<RelayConnection> ConnectAsync(Uri url, string token, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(url, cancellationToken);
            await socket.SendAsync(Encoding.UTF8.GetBytes(token), WebSocketMessageType.Text, true, cancellationToken);
            var buffer = new byte[4096];
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // Fills the 4096-byte buffer until the message ends or the buffer is full; a
                // longer reply is cut off at 4096 bytes.
                result = await socket.ReceiveAsync(buffer.AsMemory(count), cancellationToken);
                count += result.Count;
            }
            while (!result.EndOfMessage && count < buffer.Length);

            var answer = Encoding.UTF8.GetString(buffer, 0, count);
            if (result.MessageType == WebSocketMessageType.Text && answer == "ok")
            {
                return new RelayConnection(WebSocketStream.Create(socket, WebSocketMessageType.Binary, ownsWebSocket: true));
            }

            ApiError? error = null;
            try
            {
                error = JsonSerializer.Deserialize<ApiError>(answer, JsonSerializerOptions.Web);
            }
            catch (JsonException)
            {
            }

            throw new RelayProtocolException(
                error?.Code ?? "relay_protocol_error", error?.Message ?? "Relay 没有接受这条连接。", answer);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
