using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web.Remote;

namespace ValriVo.Web.Local;

public sealed record LocalComponentStatus(string Name, bool Ready, string Message);

/// <summary>本机检测：共享组件、接入组件装好了没有，这台电脑登录了没有。</summary>
public static class LocalComponentEndpoints
{
    public static IEndpointRouteBuilder MapLocalComponentEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/local/components", async (IServiceProvider services, RemoteAccountService remote, CancellationToken ct) =>
            services.GetService<IUsbipdCli>() is { } usbipd
                ? Results.Ok(await CheckAsync(usbipd, services.GetService<IUsbipClientCli>(), remote.DeviceAccount is not null, ct))
                : Results.NotFound());
        return app;
    }

    public static async Task<IReadOnlyList<LocalComponentStatus>> CheckAsync(
        IUsbipdCli usbipd, IUsbipClientCli? usbipClient, bool signedIn, CancellationToken cancellationToken)
    {
        LocalComponentStatus sharing;
        try
        {
            await usbipd.ListAsync(cancellationToken);
            sharing = new("共享组件", true, "已安装，可以把本机的 USB 共享出去。");
        }
        catch (UsbipdCommandException exception)
        {
            sharing = new("共享组件", false, exception.Message);
        }

        return
        [
            sharing,
            usbipClient is { Installed: true }
                ? new("接入组件", true, "已安装，可以把远程 USB 接入这台电脑。")
                : new("接入组件", false, "还没有安装，接入远程 USB 前请先安装连接组件。"),
            signedIn ? new("账号", true, "这台电脑已登录。") : new("账号", false, "这台电脑还没有登录，请先用手机号登录。"),
        ];
    }
}
