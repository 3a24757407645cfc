namespace ValriVo.Infrastructure.Direct;

/// <summary>主机和客户端共用的点对点直连：一条可靠、有序、加密的字节流。</summary>
public sealed class DirectPeer : IAsyncDisposable
{
    private DirectPeer(Stream stream)
    {
        Stream = stream;
    }

    public Stream Stream { get; }

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
