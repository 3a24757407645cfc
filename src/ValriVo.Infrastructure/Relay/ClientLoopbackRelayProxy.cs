using System.Net.Sockets;

namespace ValriVo.Infrastructure.Relay;

/// <summary>
/// Accepts exactly one connection on an arbitrary local loopback TCP endpoint and
/// connects it to the given relay/session stream.
/// </summary>
public sealed class ClientLoopbackRelayProxy : IDisposable
{
    readonly TcpListener _listener=new(System.Net.IPAddress.Loopback,0);
    /// <summary>
    /// Port is read only after Start, since binding to port 0 lets the OS choose it.
    /// </summary>
    public ClientLoopbackRelayProxy(){_listener.Start(1);Port=((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;}
    public int Port{get;}
    public async Task<RelayTransferResult> RunAsync(Stream remote,DateTimeOffset expiresAt,CancellationToken cancellationToken,IRelayStreamObserver? observer=null)
    {
        try
        {
            using var local=await _listener.AcceptTcpClientAsync(cancellationToken);
            // Stops listening right after the first accept so no second client can connect; the
            // finally block also stops it on cancellation or failure.
            _listener.Stop();
            local.NoDelay=true;
            return await RelayStreamPump.CopyBidirectionalAsync(local.GetStream(),remote,expiresAt,null,cancellationToken,observer);
        }
        finally{_listener.Stop();}
    }
    public void Dispose()=>_listener.Stop();
}

/// <summary>Transfer result plus which side proved a usable direct path.</summary>
public sealed record HostTransferResult(RelayTransferResult Transfer,string Path)
{
    /// <summary>
    /// Any Path other than exactly "Relay" counts as direct.
    /// </summary>
    public bool UsedDirect=>Path!="Relay";
}
