/*
 * Runs one share, attach and release cycle end to end between two in-process PCs wired by
 * AddWindowsDesktop against the collection's remote service. The host is a bare service provider
 * whose hosted workers are driven by hand, while the client PC is a WebApplication on a free port
 * that serves the personal and client connection endpoints. Each PC signs in with its own phone
 * number and machine code. The owner's token then lists the share and approves the request, the
 * client app connects and attaches, and the test checks the usbip and usbipd state before
 * releasing and waiting for the key to come back.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValriVo.Contracts;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Tests.Support;
using ValriVo.Web.Client;
using ValriVo.Web.Host;
using ValriVo.Web.Remote;

namespace ValriVo.Tests;

/// <summary>两台“电脑”按 Program.cs 的 Windows 组装，一台共享证书锁，另一台把它接进来再还回去。</summary>
[Collection(UsbStandInCollection.Name)]
public class RemoteUsbEndToEndTests(RemoteServiceFixture service)
{
    /// <summary>
    /// A separate UsbipdCli from the one in the host container, used only to prepare and inspect
    /// the key's usbipd state.
    /// </summary>
    private readonly UsbipdCli _usbipd = new();

    [Fact]
    public async Task A_shared_key_is_attached_on_the_other_pc_and_comes_back_after_release()
    {
        // The host is never started as a web app, so the test decides when its heartbeat runs.
        // Each PC gets its own temp folder, which keeps their device state and settings apart.
        await using var host = new ServiceCollection().AddLogging()
            .AddWindowsDesktop(service.BaseUrl, Directory.CreateTempSubdirectory("valrivo-e2e-host-").FullName).BuildServiceProvider();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; the real address is read from clientPc.Urls only
        // after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddWindowsDesktop(service.BaseUrl, Directory.CreateTempSubdirectory("valrivo-e2e-client-").FullName);
        await using var clientPc = builder.Build();
        clientPc.MapPersonalEndpoints();
        clientPc.MapClientConnectionEndpoints();

        // SignIn stores the login in the host's RemoteAccountService and returns its token, so
        // this client calls the service as the sharing account.
        using var owner = service.CreateClient(SignIn(host, await service.SignInAsync("13900007701", Machine(host))));
        // The token is dropped because the client PC's account service already holds the login and
        // every client call goes through its endpoints.
        SignIn(clientPc.Services, await service.SignInAsync("13900007702", Machine(clientPc.Services)));
        // Single throws unless exactly one device's instance id contains VID_096E.
        var busId = (await _usbipd.GetStateAsync(default)).Single(item => item.InstanceId.Contains("VID_096E")).BusId!;
        // Starting from unbound means the bound state checked later comes from the session.
        await _usbipd.UnbindAsync(busId, default);
        // A single direct heartbeat reports the host's devices, which is what makes the key appear
        // in api/shares.
        await host.GetServices<IHostedService>().OfType<HostHeartbeatWorker>().Single().BeatAsync(default);
        var share = (await owner.GetFromJsonAsync<ShareDto[]>("api/shares"))!.Single(item => item.Vid == "096E");
        var work = host.GetServices<IHostedService>().OfType<HostWorkWorker>().Single();
        // Of the host's hosted services only this worker runs in the background; the heartbeat and
        // LinkWarmup stay unstarted.
        await work.StartAsync(default);
        await clientPc.StartAsync();
        using var app = new HttpClient { BaseAddress = new Uri(clientPc.Urls.First() + "/") };

        var asked = await (await app.PostAsJsonAsync("api/personal/connect", new { shareCode = share.ShareCode, purpose = "报税", minutes = 10 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var approved = await (await owner.PostAsJsonAsync($"api/requests/{asked.GetProperty("id").GetGuid()}/approve", new ReasonRequest("")))
            .Content.ReadFromJsonAsync<RequestDto>();
        var local = $"api/personal/sessions/{approved!.SessionId}/local";
        (await app.PostAsync(local, null)).EnsureSuccessStatusCode();
        // Stopping on either attached or failed ends the wait early on failure, so the assertion
        // below shows the failed state instead of a timeout.
        var status = await Until(async () => await app.GetFromJsonAsync<LocalConnectionStatus>(local) is { State: "attached" or "failed" } done ? done : null);

        Assert.Equal(("attached", "Direct"), (status.State, status.Path));
        var attached = Assert.Single(await new UsbipClientCli().ListAsync(default));
        Assert.Equal(busId, attached.RemoteBusId);
        Assert.True((await _usbipd.GetStateAsync(default)).Single(item => item.BusId == busId) is { IsBound: true, IsAttached: true });
        Assert.Equal(SessionStates.InUse, (await owner.GetFromJsonAsync<SessionDto>($"api/sessions/{approved.SessionId}"))!.State);

        (await app.PostAsync($"api/personal/sessions/{approved.SessionId}/release", null)).EnsureSuccessStatusCode();
        // Returning any non-null string ends Until once the key is no longer bound.
        await Until(async () => (await _usbipd.GetStateAsync(default)).Single(item => item.BusId == busId).IsBound ? null : "given back");
        Assert.Empty(await new UsbipClientCli().ListAsync(default));
        await work.StopAsync(default);
        await clientPc.StopAsync();
    }

    private static string Machine(IServiceProvider pc) => pc.GetRequiredService<DeviceStateStore>().Current.MachineCode;

    private static string SignIn(IServiceProvider pc, LoginResult login) => pc.GetRequiredService<RemoteAccountService>().SignIn(login).Login.Token;

    /// <summary>
    /// Calls attempt, returns its first non-null result and sleeps 200 ms after each null. The
    /// deadline is checked only after a null, so the assertion fails on the first null that arrives
    /// 60 s or more after the start.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T?>> attempt) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            if (await attempt() is { } value) return value;
            Assert.True(DateTime.UtcNow < deadline, "等了 60 秒还没有结果。");
        }
    }
}
