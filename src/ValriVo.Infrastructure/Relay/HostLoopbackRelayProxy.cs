/*
 * Races up to three paths to the host's loopback USB/IP server: the open relay stream, an optional
 * direct peer and an optional separately accepted link stream. A path counts only once a full
 * import request read from it validates against the expected bus id. The first direct or link path
 * to validate is bridged. If the relay request finishes first, or both other paths fail without a
 * protocol error, the relay is bridged instead. A stop source and a narrower contenders source
 * tear down the losers.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Security.Cryptography;
using ValriVo.Infrastructure.Direct;

namespace ValriVo.Infrastructure.Relay;

/// <summary>
/// Host 必须先读取并校验完整 USB/IP 导入请求，然后才把对应路径视为已接管；
/// 随后在 relay、direct 与独立 link 之间完成 first valid winner-all cancel。
/// </summary>
public static class HostLoopbackRelayProxy
{
    public static async Task<HostTransferResult> RunAsync(
        RelayConnection relay,
        Func<CancellationToken, Task<DirectPeer?>>? connectDirect,
        string expectedBusId,
        DateTimeOffset expiresAt,
        int localUsbIpPort,
        CancellationToken cancellationToken,
        Action<string>? onPathChosen = null,
        IRelayStreamObserver? observer = null,
        Func<CancellationToken, Task<Stream>>? acceptLink = null)
    {
        // Cancelling contenders reaches only the direct connect attempt and the link import.
        // Cancelling stop reaches those, the relay and direct import reads, and the winner's
        // bridge.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var contenders = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var direct = connectDirect is null ? Task.FromResult<DirectPeer?>(null) : connectDirect(contenders.Token);
        var relayImport = UsbIpImportRequestGuard.ReadAndValidateAsync(relay.Stream, expectedBusId, stop.Token);
        var directImport = ReadDirectImportAsync(direct, expectedBusId, stop.Token);
        var linkImport = ReadLinkImportAsync(acceptLink, expectedBusId, contenders.Token);
        List<(Task<(Stream Stream, byte[] Frame)> Task, string Path)> arrivals =
        [
            (AsStream(directImport), "Direct"),
            (linkImport, "Link")
        ];
        (Stream Stream, byte[] Frame, string Path) winner = default;

        try
        {
            while (arrivals.Count > 0)
            {
                // The relay import is watched but kept out of arrivals, so finishing in any way
                // ends the race; a relay failure surfaces when it is awaited below.
                var first = await Task.WhenAny(arrivals.Select(item => item.Task).Append<Task>(relayImport));
                if (first == relayImport)
                {
                    break;
                }

                var completed = arrivals.First(item => item.Task == first);
                if (completed.Task.IsCompletedSuccessfully)
                {
                    // Once the relay import finishes, this cancels stop, which ends the winner's
                    // bridge and produces the zero-byte result below. Reading Exception marks a
                    // relay failure as observed, and the catch covers the continuation running
                    // after stop was disposed.
                    _ = relayImport.ContinueWith(
                        finished =>
                        {
                            _ = finished.Exception;
                            try
                            {
                                stop.Cancel();
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    var (stream, validFrame) = completed.Task.Result;
                    winner = (stream, validFrame, completed.Path);
                    onPathChosen?.Invoke(completed.Path);
                    try
                    {
                        var transfer = await BridgeAsync(
                            winner.Stream, winner.Frame, expiresAt, localUsbIpPort, stop.Token, observer);
                        return new HostTransferResult(transfer, winner.Path);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Reached when stop, not the caller, cancelled the bridge; the caller's
                        // own cancellation propagates.
                        return new HostTransferResult(
                            new RelayTransferResult(0, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
                            winner.Path);
                    }
                }

                // A protocol error from a contender aborts the whole race with its code and
                // message; other failures only drop that contender.
                if (completed.Task.Exception?.GetBaseException() is RelayProtocolException protocol)
                {
                    throw new RelayProtocolException(protocol.Code, protocol.Message);
                }

                _ = completed.Task.Exception;
                arrivals.Remove(completed);
            }

            foreach (var unfinished in arrivals)
            {
                // Pending contenders get a continuation that only reads Exception, so a later
                // fault does not go unobserved.
                unfinished.Task.ContinueWith(
                    finished => finished.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            var importRequest = await relayImport;
            // Reached only with a valid relay request. The direct import read runs on stop, so it
            // ends in the finally block rather than here.
            await contenders.CancelAsync();
            onPathChosen?.Invoke("Relay");
            // The relay bridge takes the caller's token, not stop, so only the caller can cancel
            // it.
            var fallbackTransfer = await BridgeAsync(
                relay.Stream, importRequest.Frame, expiresAt, localUsbIpPort, cancellationToken, observer);
            return new HostTransferResult(fallbackTransfer, "Relay");
        }
        finally
        {
            // The direct peer is disposed whether it won or lost. The link stream is disposed only
            // if its import succeeded, since a failed link import disposes its own stream. The
            // relay stream stays with the caller.
            await stop.CancelAsync();
            await DisposeDirectAsync(direct);
            if (linkImport.IsCompletedSuccessfully)
            {
                await linkImport.Result.Stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Lets direct and link share one tuple type in arrivals; the peer is still disposed through
    /// the direct task.
    /// </summary>
    private static async Task<(Stream Stream, byte[] Frame)> AsStream(Task<(DirectPeer Direct, byte[] Frame)> import)
    {
        var (direct, frame) = await import;
        return (direct.Stream, frame);
    }

    private static async Task<(Stream Stream, byte[] Frame)> ReadLinkImportAsync(
        Func<CancellationToken, Task<Stream>>? acceptLink,
        string expectedBusId,
        CancellationToken cancellationToken)
    {
        Stream? stream = null;
        if (acceptLink is not null)
        {
            try { stream = await acceptLink(cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { stream = null; }
        }
        // Without a callback, or after a failed accept, the contender waits until cancellation, so
        // it neither wins nor drops out of the race.
        if (stream is null) await Task.Delay(Timeout.Infinite, cancellationToken);
        try
        {
            var request = await UsbIpImportRequestGuard.ReadAndValidateAsync(stream, expectedBusId, cancellationToken);
            return (stream, request.Frame);
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    private static async Task<(DirectPeer Peer, byte[] Frame)> ReadDirectImportAsync(
        Task<DirectPeer?> direct, string expectedBusId, CancellationToken cancellationToken)
    {
        DirectPeer? peer;
        try { peer = await direct.WaitAsync(cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException) { peer = null; }
        // Parks the same way as the link. A peer that fails validation is not disposed here but by
        // DisposeDirectAsync.
        if (peer is null) await Task.Delay(Timeout.Infinite, cancellationToken);
        var request = await UsbIpImportRequestGuard.ReadAndValidateAsync(
            peer.Stream, expectedBusId, cancellationToken);
        return (peer, request.Frame);
    }

    private static async Task<RelayTransferResult> BridgeAsync(
        Stream remote,
        byte[] importFrame,
        DateTimeOffset expiresAt,
        int localUsbIpPort,
        CancellationToken cancellationToken,
        IRelayStreamObserver? observer)
    {
        try
        {
            using var local = new TcpClient { NoDelay = true };
            await local.ConnectAsync(System.Net.IPAddress.Loopback, localUsbIpPort, cancellationToken);
            var localStream = local.GetStream();
            // Validation already consumed the import request from the remote stream, so it is
            // replayed to the local server before copying starts.
            await localStream.WriteAsync(importFrame, cancellationToken);
            await localStream.FlushAsync(cancellationToken);
            return await RelayStreamPump.CopyBidirectionalAsync(
                remote, localStream, expiresAt, cancellationToken: cancellationToken, observer: observer);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(importFrame);
        }
    }

    private static async Task DisposeDirectAsync(Task<DirectPeer?> direct)
    {
        try
        {
            var peer = await direct;
            if (peer is not null)
            {
                await peer.DisposeAsync();
            }
        }
        catch (Exception)
        {
        }
    }
}
