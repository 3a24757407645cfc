using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValriVo.Infrastructure.Direct;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web.Client;
using ValriVo.Web.Host;
using ValriVo.Web.Local;
using ValriVo.Web.Remote;
using ValriVo.Windows.Usb.Identity;

namespace ValriVo.Tests.Support;

/// <summary>
/// Program.cs 在桌面模式 + Windows 上的注册（主机与接入两边），照原样搬来：这里不是 Windows，
/// Program.cs 不会注册它们，测试就按同样的参数自己组装。
/// </summary>
public static class WindowsDesktopServices
{
    public static IServiceCollection AddWindowsDesktop(this IServiceCollection services, Uri serviceUrl, string folder) => services
        .AddSingleton<IWindowsPnpProvider, WindowsPnpProvider>()
        .AddSingleton<IUsbipdCli, UsbipdCli>()
        .AddSingleton<IUsbDeviceControl, WindowsUsbDeviceControl>()
        .AddSingleton(new UsbKeyTakeoverOptions())
        .AddSingleton<UsbKeyTakeover>()
        .AddSingleton(new RemoteServiceOptions { ServerBaseUrl = serviceUrl, SingleUser = true })
        .AddSingleton(new DeviceStateStore(folder))
        .AddSingleton(_ => new LocalSettings(folder, Get<ILogger<LocalSettings>>(_)))
        .AddSingleton<RemoteAccountService>()
        .AddSingleton(_ => new DirectConnector(Get<RemoteAccountService>(_), Get<ILogger<DirectConnector>>(_))
            { ExtraCandidate = sessionId => _.GetService<LinkSidecar>()?.CandidateFor(sessionId) })
        .AddSingleton<HostServerClient>()
        .AddSingleton(new WindowsTokenIdentityOptions())
        .AddSingleton<IWindowsTokenMiddlewareDiscovery, WindowsTokenMiddlewareDiscovery>()
        .AddSingleton<IWindowsTokenIdentitySource, WinSCardWindowsTokenIdentitySource>()
        .AddSingleton<IWindowsTokenIdentitySource, Pkcs11WindowsTokenIdentitySource>()
        .AddSingleton<IWindowsTokenIdentitySource, SkfWindowsTokenIdentitySource>()
        .AddSingleton<IWindowsTokenIdentitySource, WindowsCertificateProviderIdentitySource>()
        .AddSingleton<IWindowsTokenIdentityProvider, CompositeWindowsTokenIdentityProvider>()
        .AddSingleton(new HostUsbIdentityCache(Path.Combine(folder, "host-usb-identity.json")))
        .AddSingleton<HostUsbIdentityResolver>()
        .AddSingleton(_ => new LinkSidecar(Get<RemoteAccountService>(_), folder, Get<ILogger<LinkSidecar>>(_)))
        .AddHostedService<LinkWarmup>()
        .AddHostedService<HostHeartbeatWorker>()
        .AddSingleton(_ =>
        {
            var (accounts, settings) = (Get<RemoteAccountService>(_), Get<LocalSettings>(_));
            return new HostRelaySessions(Get<UsbKeyTakeover>(_), Get<ILogger<HostRelaySessions>>(_))
            {
                DataDirectory = folder,
                UploadSample = Get<HostServerClient>(_).UploadSampleAsync,
                AppVersion = "test",
                AcceptLink = (work, token) => work.Direct is not null && settings.PreferDirect && accounts.DeviceAccount is { } account
                    ? Get<LinkSidecar>(_).AcceptAsync(account, work, token) : Task.FromResult<Stream?>(null),
                ConnectDirect = (work, token) => settings.PreferDirect && accounts.DeviceAccount is { } account
                    ? Get<DirectConnector>(_).ConnectAsync(account, work.SessionId, work.Direct!, true, cancellationToken: token)
                    : Task.FromResult<DirectPeer?>(null),
            };
        })
        .AddHostedService<HostWorkWorker>()
        .AddSingleton<IUsbipClientCli, UsbipClientCli>()
        .AddSingleton(_ => new ClientConnectionService(Get<RemoteAccountService>(_), Get<IUsbipClientCli>(_), Get<ILogger<ClientConnectionService>>(_))
        {
            ConnectLink = async (account, ticket, token) =>
            {
                var candidates = await Get<RemoteAccountService>(_).SendOptionalAsync<ValriVo.Contracts.DirectCandidates>(account, HttpMethod.Get,
                    $"api/sessions/{ticket.Session.Id:D}/direct/candidates", timeout: TimeSpan.FromSeconds(8), cancellationToken: token);
                return (await Get<LinkSidecar>(_).ConnectAsync(account, ticket, candidates?.Candidates, token))!;
            },
            LinkIsDirect = (sessionId, token) => Get<LinkSidecar>(_).IsSessionDirectAsync(sessionId, token),
            ConnectDirect = (account, ticket, giveUpAfter, token) =>
                Get<DirectConnector>(_).ConnectAsync(account, ticket.Session.Id, ticket.Direct!, false, giveUpAfter, token),
        });

    private static T Get<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>();
}
