/*
 * Registers both the host side and the client side of a Windows desktop PC in one container, all
 * as singletons that share one data folder and a single-user RemoteServiceOptions. Host session
 * work goes through HostRelaySessions, whose delegates open a LinkSidecar link or a
 * DirectConnector connection. Client connections go through ClientConnectionService, whose
 * delegates fetch direct candidates from the service and use the same LinkSidecar and
 * DirectConnector. The delegates resolve their services when they are called, not when they are
 * registered.
 */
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
    /// <summary>
    /// The folder holds the device state, the local settings, host-usb-identity.json and
    /// LinkSidecar's files, so two PCs need two folders.
    /// </summary>
    public static IServiceCollection AddWindowsDesktop(this IServiceCollection services, Uri serviceUrl, string folder) => services
        .AddSingleton<IWindowsPnpProvider, WindowsPnpProvider>()
        .AddSingleton<IUsbipdCli, UsbipdCli>()
        .AddSingleton<IUsbDeviceControl, WindowsUsbDeviceControl>()
        .AddSingleton(new UsbKeyTakeoverOptions())
        .AddSingleton<UsbKeyTakeover>()
        .AddSingleton(new RemoteServiceOptions { ServerBaseUrl = serviceUrl, SingleUser = true })
        .AddSingleton(new DeviceStateStore(folder))
        .AddSingleton(services => new LocalSettings(folder, Get<ILogger<LocalSettings>>(services)))
        .AddSingleton<RemoteAccountService>()
        .AddSingleton(services => new DirectConnector(Get<RemoteAccountService>(services), Get<ILogger<DirectConnector>>(services))
            { ExtraCandidate = sessionId => services.GetService<LinkSidecar>()?.CandidateFor(sessionId) })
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
        .AddSingleton(services => new LinkSidecar(Get<RemoteAccountService>(services), folder, Get<ILogger<LinkSidecar>>(services)))
        .AddHostedService<LinkWarmup>()
        .AddHostedService<HostHeartbeatWorker>()
        .AddSingleton(services =>
        {
            // Both are resolved once when HostRelaySessions is created; PreferDirect and
            // DeviceAccount are still read on every call.
            var (accounts, settings) = (Get<RemoteAccountService>(services), Get<LocalSettings>(services));
            return new HostRelaySessions(Get<UsbKeyTakeover>(services), Get<ILogger<HostRelaySessions>>(services))
            {
                DataDirectory = folder,
                UploadSample = Get<HostServerClient>(services).UploadSampleAsync,
                AppVersion = "test",
                AcceptLink = (work, token) => work.Direct is not null && settings.PreferDirect && accounts.DeviceAccount is { } account
                    ? Get<LinkSidecar>(services).AcceptAsync(account, work, token) : Task.FromResult<Stream?>(null),
                ConnectDirect = (work, token) => settings.PreferDirect && accounts.DeviceAccount is { } account
                    ? Get<DirectConnector>(services).ConnectAsync(account, work.SessionId, work.Direct!, true, cancellationToken: token)
                    : Task.FromResult<DirectPeer?>(null),
            };
        })
        .AddHostedService<HostWorkWorker>()
        .AddSingleton<IUsbipClientCli, UsbipClientCli>()
        .AddSingleton(services => new ClientConnectionService(Get<RemoteAccountService>(services), Get<IUsbipClientCli>(services), Get<ILogger<ClientConnectionService>>(services))
        {
            ConnectLink = async (account, ticket, token) =>
            {
                // Candidates are asked for with an 8 s timeout. A null result passes null
                // candidates to LinkSidecar instead of failing.
                var candidates = await Get<RemoteAccountService>(services).SendOptionalAsync<ValriVo.Contracts.DirectCandidates>(account, HttpMethod.Get,
                    $"api/sessions/{ticket.Session.Id:D}/direct/candidates", timeout: TimeSpan.FromSeconds(8), cancellationToken: token);
                return (await Get<LinkSidecar>(services).ConnectAsync(account, ticket, candidates?.Candidates, token))!;
            },
            LinkIsDirect = (sessionId, token) => Get<LinkSidecar>(services).IsSessionDirectAsync(sessionId, token),
            ConnectDirect = (account, ticket, giveUpAfter, token) =>
                Get<DirectConnector>(services).ConnectAsync(account, ticket.Session.Id, ticket.Direct!, false, giveUpAfter, token),
        });

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    private static T Get<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>();
}
