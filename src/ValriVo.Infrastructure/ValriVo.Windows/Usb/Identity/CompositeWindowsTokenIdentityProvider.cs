/*
 * Queries each identity source in the order given and logs each source's type name and result
 * count to the trace. All candidates are concatenated into one list. A source that throws anything
 * other than cancellation is logged and skipped, while cancellation propagates and ends the whole
 * discovery.
 */
namespace ValriVo.Windows.Usb.Identity;

/// <summary>挨个问每一种读取办法，把它们给出的结果都交回去；一种办法出错不影响其余的。</summary>
public sealed class CompositeWindowsTokenIdentityProvider(IEnumerable<IWindowsTokenIdentitySource> sources) : IWindowsTokenIdentityProvider
{
    public async Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
        WindowsUsbInventoryItem usbDevice,
        IReadOnlyList<WindowsUsbInventoryItem> currentInventory,
        CancellationToken cancellationToken)
    {
        List<WindowsTokenIdentityCandidate> candidates = [];
        foreach (var source in sources)
        {
            var name = source.GetType().Name;
            WindowsTokenIdentityTrace.Note($"  用 {name} 读：");
            try
            {
                var found = await source.DiscoverAsync(usbDevice, currentInventory, cancellationToken);
                WindowsTokenIdentityTrace.Note($"  {name} 给出 {found.Count} 个结果");
                candidates.AddRange(found);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                WindowsTokenIdentityTrace.Note($"  {name} 出错，跳过：{exception.GetType().Name} {exception.Message}");
            }
        }

        return candidates;
    }
}
