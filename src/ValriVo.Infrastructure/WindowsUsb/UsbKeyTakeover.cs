/*
 * Binds a device to the sharing tool for a session and unbinds it afterwards. A concurrent,
 * case-insensitive set remembers which bus IDs this instance bound itself. A device already bound
 * before TakeOverAsync is left alone and never recorded, so GiveBackAsync will not unbind it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ValriVo.Infrastructure.WindowsUsb;

public sealed class UsbKeyTakeoverOptions
{
    /// <summary>强制交给共享组件：证书锁常被本机的驱动占着，不强制就接不过去。</summary>
    public bool Force { get; init; } = true;
}

/// <summary>会话期间把 USB 交给共享组件，会话结束后交还这台电脑。</summary>
public sealed class UsbKeyTakeover(IUsbipdCli usbipd, UsbKeyTakeoverOptions options, ILogger<UsbKeyTakeover> logger)
{
    private readonly ConcurrentDictionary<string, bool> _boundHere = new(StringComparer.OrdinalIgnoreCase);

    public async Task TakeOverAsync(string busId, CancellationToken cancellationToken)
    {
        // A bus ID absent from the state output fails with code usbipd_device_missing, and no bind
        // is attempted.
        var device = (await usbipd.GetStateAsync(cancellationToken))
            .FirstOrDefault(item => string.Equals(item.BusId, busId, StringComparison.OrdinalIgnoreCase))
            ?? throw new UsbipdCommandException("usbipd_device_missing", $"共享组件里没有位置 {busId} 的 USB，请确认 USB 还插在这台电脑上。");
        if (device.IsBound)
        {
            logger.LogInformation("USB 已经交给共享组件，保持原样 BusId={BusId}", busId);
            return;
        }

        await usbipd.BindAsync(busId, options.Force, cancellationToken);
        // The record is made only after the bind returns; a failed bind throws and leaves nothing
        // to give back.
        _boundHere[busId] = true;
        logger.LogInformation("已把 USB 交给共享组件 BusId={BusId} 强制={Force}", busId, options.Force);
    }

    /// <summary>对方用完后，USB 会自动回到你的电脑：只交还这里接管过的 USB。</summary>
    public async Task GiveBackAsync(string busId, CancellationToken cancellationToken)
    {
        if (!_boundHere.TryRemove(busId, out _))
        {
            logger.LogInformation("这只 USB 不是本次会话交给共享组件的，不改动 BusId={BusId}", busId);
            return;
        }

        try
        {
            await usbipd.UnbindAsync(busId, cancellationToken);
        }
        catch
        {
            // If unbinding fails the record is restored, so a later GiveBackAsync can try again.
            _boundHere[busId] = true;
            throw;
        }
        logger.LogInformation("会话结束，USB 已回到这台电脑 BusId={BusId}", busId);
    }
}
