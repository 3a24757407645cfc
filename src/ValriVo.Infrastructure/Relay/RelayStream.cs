/*
 * Shared relay types. They cover the two copy directions and observer hooks that see forwarded
 * bytes in place and time downstream writes. They also cover the transfer result with bytes per
 * direction and start and end times, and the capture limits, sink callbacks and records for a
 * captured USB/IP device and its exchanges.
 */
namespace ValriVo.Infrastructure.Relay;

public enum RelayStreamDirection { ClientToProvider, ProviderToClient }

/// <summary>转发时原位看一眼流过的字节。</summary>
public interface IRelayStreamObserver
{
    /// <summary>
    /// The span is valid only during the call, so an observer must copy any bytes it keeps.
    /// </summary>
    void Observe(RelayStreamDirection direction, ReadOnlySpan<byte> bytes);
}

/// <summary>写入下游花了多久；<paramref name="startedAt"/> 是 <see cref="System.Diagnostics.Stopwatch"/> 时间戳。</summary>
public interface IRelayStreamWriteObserver
{
    void ObserveWrite(RelayStreamDirection direction, long startedAt);
}

public sealed record RelayTransferResult(
    long ClientToProviderBytes,
    long ProviderToClientBytes,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt);

public sealed record UsbIpCaptureLimits(int MaxRecords, TimeSpan MaxDuration, int MaxDataBytes);

public interface IUsbIpCaptureSink
{
    void OnDevice(UsbIpCapturedDevice device);
    void OnExchange(UsbIpExchange exchange);
    void OnFinished(string reason, int count);
}

public sealed record UsbIpCapturedDevice(string Vid, string Pid, string BcdDevice, string DeviceClass, int InterfaceCount);

public sealed record UsbIpExchange(
    int AtMs,
    int Endpoint,
    bool IsIn,
    byte[] Setup,
    byte[] Sent,
    int SentLength,
    int Status,
    byte[] Received,
    int ReceivedLength,
    int Repeats);
