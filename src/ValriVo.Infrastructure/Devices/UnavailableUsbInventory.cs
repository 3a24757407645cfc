/*
 * Answers every snapshot request with an unavailable inventory that carries a code and a message
 * telling the user to share from the Windows desktop program.
 */
using ValriVo.Application.Devices;

namespace ValriVo.Infrastructure.Devices;

/// <summary>没有本机桌面程序（服务器模式）时的本机 USB：读不到，并说明怎么办。</summary>
public sealed class UnavailableUsbInventory : ILocalUsbInventory
{
    public Task<UsbInventorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken) =>
        Task.FromResult(UsbInventorySnapshot.Unavailable("unavailable",
            "网页版读不到你电脑上的 USB。请在插着 USB 的 Windows 电脑上打开无界CA 桌面程序来共享。"));
}
