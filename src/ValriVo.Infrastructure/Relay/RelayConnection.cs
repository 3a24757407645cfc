/*
 * Holds the stream of an established relay connection and disposes it, and defines an exception
 * carrying a code beside its message.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace ValriVo.Infrastructure.Relay;

/// <summary>
/// 已完成 mTLS 和 Relay 协议确认的数据连接。
/// </summary>
public sealed class RelayConnection(Stream stream) : IAsyncDisposable
{
    public Stream Stream { get; } = stream;

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}

public sealed class RelayProtocolException(string code, string message, string? technicalDetail = null)
    : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// HostLoopbackRelayProxy rethrows only Code and Message, dropping this detail.
    /// </summary>
    public string? TechnicalDetail { get; } = technicalDetail;
}
