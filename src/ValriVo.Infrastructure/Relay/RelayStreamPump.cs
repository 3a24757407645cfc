/*
 * Copies bytes both ways between two streams until either direction ends or the session expires,
 * then reports per-direction byte counts with start and end times. Each direction passes its reads
 * to an optional observer and counts bytes written. Ending one direction cancels the other through
 * a shared session token.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace ValriVo.Infrastructure.Relay;

/// <summary>
/// Relay 只复制不透明 USB/IP 字节。
/// </summary>
public static class RelayStreamPump
{
    public static async Task<RelayTransferResult> CopyBidirectionalAsync(
        Stream clientStream,
        Stream providerStream,
        DateTimeOffset expiresAt,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default,
        IRelayStreamObserver? observer = null)
    {
        ArgumentNullException.ThrowIfNull(clientStream);
        ArgumentNullException.ThrowIfNull(providerStream);
        var clock = timeProvider ?? TimeProvider.System;
        var startedAt = clock.GetUtcNow();
        // A deadline equal to the start time counts as expired, so CancelAfter always gets a
        // positive delay.
        if (expiresAt <= startedAt)
        {
            throw new RelayProtocolException("relay_session_expired", "Relay 会话已过期。");
        }

        using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Fires on caller cancellation or expiry; for example, expiresAt 30 seconds after
        // startedAt cancels both copies after 30 seconds.
        sessionCancellation.CancelAfter(expiresAt - startedAt);
        var clientToProvider = CopyOneWayAsync(
            clientStream, providerStream, RelayStreamDirection.ClientToProvider, observer, sessionCancellation.Token);
        var providerToClient = CopyOneWayAsync(
            providerStream, clientStream, RelayStreamDirection.ProviderToClient, observer, sessionCancellation.Token);

        // When either direction stops, by end of stream, failure or cancellation, the other is
        // cancelled so the session ends with it.
        await Task.WhenAny(clientToProvider, providerToClient);
        await sessionCancellation.CancelAsync();

        long clientToProviderBytes = 0, providerToClientBytes = 0;
        var exceptions = new List<Exception>();
        try { clientToProviderBytes = await clientToProvider; }
        catch (Exception exception) { exceptions.Add(exception); }
        try { providerToClientBytes = await providerToClient; }
        catch (Exception exception) { exceptions.Add(exception); }

        // 外部取消属于赢家竞赛的一部分：此时另一路可能已经选择了
        // 当前 direct 连接。
        cancellationToken.ThrowIfCancellationRequested();
        // Only the first failure is rethrown, with client-to-provider taking precedence. Expiry
        // alone yields a normal result, because CopyOneWayAsync returns its count on session
        // cancellation.
        if (exceptions.Count > 0)
        {
            ExceptionDispatchInfo.Capture(exceptions[0]).Throw();
        }

        return new RelayTransferResult(
            clientToProviderBytes,
            providerToClientBytes,
            startedAt,
            clock.GetUtcNow());
    }

    private static async Task<long> CopyOneWayAsync(
        Stream source, Stream destination, RelayStreamDirection direction,
        IRelayStreamObserver? observer, CancellationToken cancellationToken)
    {
        // Rent may return a larger array, so reads use its full length.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        long total = 0;
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0) break;
                // I/O 趋势观测必须原位消费片段。
                if (observer is not null)
                {
                    try { observer.Observe(direction, buffer.AsSpan(0, read)); }
                    catch { /* 非 USB/IP 或运行时自适应诊断不影响转发。 */ }
                }
                // 写入完成耗时反映下游阻塞。统计器只观察，
                // 其任何失败都不得改变转发。
                if (observer is IRelayStreamWriteObserver timing)
                {
                    // Taken just before the write, so the observer sees how long the destination
                    // took to accept the bytes.
                    var writeStarted = Stopwatch.GetTimestamp();
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    try { timing.ObserveWrite(direction, writeStarted); }
                    catch { /* 写入耗时只驱动自适应反馈；失败不影响转发 */ }
                }
                else
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                total += read;
            }
            await destination.FlushAsync(cancellationToken);
            return total;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only session cancellation becomes a partial count, skipping the flush; other
            // cancellations propagate.
            return total;
        }
        finally
        {
            // Wipes relayed data before the array returns to the shared pool, however the copy
            // ended.
            CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
