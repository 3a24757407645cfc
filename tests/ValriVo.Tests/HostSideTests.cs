/*
 * Builds the Windows desktop services in-process with AddWindowsDesktop against the remote service
 * and the USB fixture, then drives the host workers by hand. A heartbeat must turn usbipd devices
 * into online shares, and the work worker must serve an approved session over the relay, binding
 * and unbinding the key. A session that fails while the key is unplugged is expected to be served
 * again, and two LinkSidecars carry a stream between them. Helpers sign in with the host's machine
 * code, make the key a share and get sessions approved. Until polls while the background worker
 * catches up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValriVo.Contracts;
using ValriVo.Infrastructure.Relay;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Tests.Support;
using ValriVo.Web.Host;
using ValriVo.Web.Local;
using ValriVo.Web.Remote;
using ValriVo.Windows.Usb.Identity;

namespace ValriVo.Tests;

/// <summary>主机这一侧：心跳、服务一次会话、备用通道，按 Program.cs 的组装对着替身跑。</summary>
[Collection(UsbStandInCollection.Name)]
public sealed class HostSideTests(RemoteServiceFixture service, UsbStandInFixture usb) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own data folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("valrivo-host-").FullName;
    /// <summary>
    /// Reads and changes usbipd state directly, so the tests can check binding from outside the
    /// host services.
    /// </summary>
    private readonly UsbipdCli _usbipd = new();

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public async Task Heartbeat_makes_the_usbipd_devices_shares_of_this_pc()
    {
        await using var host = BuildHost();
        var (owner, _) = await SignInAsync(host, "13900009101");
        // Hosted services are not started by BuildServiceProvider, so one beat is run directly
        // instead of waiting for a timer.
        await Hosted<HostHeartbeatWorker>(host).BeatAsync(default);

        var shares = (await owner.GetFromJsonAsync<ShareDto[]>("api/shares"))!.Where(share => share.IsOnline);
        // Takes the middle segment of each usbipd instance id, for example VID_096E&PID_0703 from
        // USB\VID_096E&PID_0703\serial. Sorted, it must equal the online shares' VID and PID
        // pairs.
        Assert.Equal((await _usbipd.GetStateAsync(default)).Select(device => device.InstanceId.Split('\\')[1]).Order(),
            shares.Select(share => $"VID_{share.Vid}&PID_{share.Pid}").Order());
    }

    [Fact]
    public async Task Approved_session_is_served_over_the_relay_and_the_key_is_given_back()
    {
        await using var host = BuildHost();
        var (owner, share, busId) = await SharedKeyAsync(host, "13900009102");
        // A second account plays the connecting side.
        var client = service.CreateClient((await service.SignInAsync("13900009103", "client-9103")).Token);
        var sessionId = await ApprovedAsync(owner, client, share.ShareCode);

        var worker = Hosted<HostWorkWorker>(host);
        await worker.StartAsync(default);
        // The ticket call answers 409 until the worker has taken the session. PostAsync turns that
        // 409 into null, so Until keeps polling.
        var ticket = await Until(() => PostAsync<ConnectTicket?>(client, $"api/sessions/{sessionId}/ticket", new { }, HttpStatusCode.Conflict));
        Assert.True(await BoundAsync(busId));
        await using (var relay = await WebSocketRelayConnector.ConnectAsync(new Uri(ticket.Relay.Url), ticket.Relay.Token, default))
        {
            // OP_REQ_IMPORT，再一条 CMD_SUBMIT：端点 0 读设备描述符 18 字节。
            byte[] import = [.. Convert.FromHexString("0111800300000000"), .. Encoding.ASCII.GetBytes(ticket.BusId.PadRight(32, '\0'))];
            await relay.Stream.WriteAsync(import);
            // ReadExactlyAsync fills the whole buffer or throws, so the buffer sizes fix how long
            // each reply must be.
            var reply = new byte[8 + 312];
            await relay.Stream.ReadExactlyAsync(reply);
            Assert.Equal(new byte[4], reply[4..8]); // 状态 0
            await relay.Stream.WriteAsync(Convert.FromHexString(
                "000000010000000100000000000000010000000000000000000000120000000000000000000000008006000100001200"));
            var answer = new byte[48 + 18];
            await relay.Stream.ReadExactlyAsync(answer);
            Assert.Equal(new byte[] { 0x6E, 0x09 }, answer[(48 + 8)..(48 + 10)]); // idVendor
        }

        // Leaving the using block has closed the relay. The session is then polled until the
        // service records a result code.
        var ended = await Until(async () =>
            (await owner.GetFromJsonAsync<SessionDto>($"api/sessions/{sessionId}"))! is { ResultCode: not null } session ? session : null);
        await worker.StopAsync(default);
        Assert.Equal(("completed", SessionStates.Released), (ended.ResultCode, ended.State));
        // Once the session ends, the key must be unbound again, and exactly one capture file must
        // describe the device.
        Assert.False(await BoundAsync(busId));
        Assert.Contains("设备 096E:0703", File.ReadAllText(Directory.GetFiles(Path.Combine(_data, "captures"), "usb-*.txt").Single()));
        // 开头样本已经到了服务：同一种 USB 的下一个任务不再要样本。
        await ApprovedAsync(owner, client, share.ShareCode);
        // The worker is stopped, so the next task is fetched directly from HostServerClient.
        Assert.False((await Get<HostServerClient>(host).WaitForWorkAsync(default))!.CollectOpening);
    }

    [Fact]
    public async Task A_retryable_failure_is_served_again_once_the_key_is_back()
    {
        await using var host = BuildHost();
        var (owner, share, busId) = await SharedKeyAsync(host, "13900009106");
        // Rewrites the usbipd state file, setting the BusId of the 096E device. Passing null makes
        // it look unplugged.
        void Plug(string? at)
        {
            var state = JsonNode.Parse(File.ReadAllText(usb.UsbipdStatePath))!;
            state["Devices"]!.AsArray().Single(device => device!["InstanceId"]!.GetValue<string>().Contains("VID_096E"))!["BusId"] = at;
            File.WriteAllText(usb.UsbipdStatePath, state.ToJsonString());
        }

        Plug(null); // 任务来的时候证书锁拔掉了：主机报 usbipd_failed，可以重试
        var client = service.CreateClient((await service.SignInAsync("13900009107", "client-9107")).Token);
        var sessionId = await ApprovedAsync(owner, client, share.ShareCode);
        var worker = Hosted<HostWorkWorker>(host);
        await worker.StartAsync(default);
        // Gives the worker two seconds to attempt the session while the key is missing, before it
        // is plugged back at its old bus id.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Plug(busId);

        // A ticket appearing after re-plugging shows the failed session was served again.
        await Until(() => PostAsync<ConnectTicket?>(client, $"api/sessions/{sessionId}/ticket", new { }, HttpStatusCode.Conflict));
        Assert.True(await BoundAsync(busId));
        await worker.StopAsync(default);
        Assert.False(await BoundAsync(busId));
    }

    [Fact]
    public async Task Link_carries_a_stream_between_two_sidecars()
    {
        await using var host = BuildHost();
        // The peer gets its own data folder inside _data, so it keeps separate state, and Dispose
        // still removes it.
        await using var peer = BuildHost(Directory.CreateDirectory(Path.Combine(_data, "client")).FullName);
        var (_, hostAccount) = await SignInAsync(host, "13900009104");
        var (_, clientAccount) = await SignInAsync(peer, "13900009105");
        var (hostLink, clientLink) = (Get<LinkSidecar>(host), Get<LinkSidecar>(peer));
        var sessionId = Guid.NewGuid();
        // The relay ticket has an empty URL and token. The stream in this test goes between the
        // sidecars through the link candidate.
        var relay = new RelayTicket("", "");
        var ticket = new ConnectTicket(new SessionDto(sessionId, default, default, "", default, default, "", "", default, default, null, null, null), relay, "1-1");
        Assert.True(await hostLink.StartAsync(hostAccount, default));
        var candidate = hostLink.CandidateFor(sessionId)!;
        Assert.StartsWith("link:", candidate);

        // Not awaited yet, so the host is already accepting while the client connects.
        var accepted = hostLink.AcceptAsync(hostAccount, new HostWork(sessionId, "1-1", relay, default), default);
        // With only the UDP candidate the connect returns null. Adding the host's link candidate
        // makes it succeed.
        Assert.Null(await clientLink.ConnectAsync(clientAccount, ticket, ["udp:127.0.0.1:9"], default));
        await using var client = (await clientLink.ConnectAsync(clientAccount, ticket, ["udp:127.0.0.1:9", candidate], default))!;
        // WaitAsync throws TimeoutException if the host side has not accepted within ten seconds.
        await using var served = (await accepted.WaitAsync(TimeSpan.FromSeconds(10)))!;
        await client.WriteAsync("去"u8.ToArray());
        await served.WriteAsync("回来"u8.ToArray());
        // 去 is 3 UTF-8 bytes and 回来 is 6, so each buffer holds exactly what the other side wrote.
        var (there, back) = (new byte[3], new byte[6]);
        await served.ReadExactlyAsync(there);
        await client.ReadExactlyAsync(back);
        Assert.Equal("去回来", Encoding.UTF8.GetString([.. there, .. back]));
        // Both sides must report the session as direct, and an unknown session id must give null.
        Assert.Equal((true, true), (await hostLink.IsSessionDirectAsync(sessionId, default), await clientLink.IsSessionDirectAsync(sessionId, default)));
        Assert.Null(await hostLink.IsSessionDirectAsync(Guid.NewGuid(), default));
    }

    /// <summary>
    /// The data folder defaults to _data. Callers dispose the provider with await using.
    /// </summary>
    private ServiceProvider BuildHost(string? data = null) =>
        new ServiceCollection().AddLogging().AddWindowsDesktop(service.BaseUrl, data ?? _data).BuildServiceProvider();

    private static T Get<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>();

    /// <summary>
    /// Single throws unless exactly one hosted service of type T is registered.
    /// </summary>
    private static T Hosted<T>(IServiceProvider host) => host.GetServices<IHostedService>().OfType<T>().Single();

    private async Task<(HttpClient Api, RemoteAccount Account)> SignInAsync(IServiceProvider host, string phone)
    {
        // Signs in with this host's machine code, then hands the login to RemoteAccountService so
        // the host's services act as that account.
        var login = await service.SignInAsync(phone, Get<DeviceStateStore>(host).Current.MachineCode);
        return (service.CreateClient(login.Token), Get<RemoteAccountService>(host).SignIn(login));
    }

    /// <summary>这台电脑登录、心跳一次，证书锁成了共享；从这台电脑自己拿着证书锁开始。</summary>
    private async Task<(HttpClient Owner, ShareDto Share, string BusId)> SharedKeyAsync(IServiceProvider host, string phone)
    {
        var (owner, _) = await SignInAsync(host, phone);
        await Hosted<HostHeartbeatWorker>(host).BeatAsync(default);
        var share = (await owner.GetFromJsonAsync<ShareDto[]>("api/shares"))!.Single(item => item.Vid == "096E");
        var busId = (await _usbipd.GetStateAsync(default)).Single(item => item.InstanceId.Contains("VID_096E")).BusId!;
        await _usbipd.UnbindAsync(busId, default);
        return (owner, share, busId);
    }

    private static async Task<Guid> ApprovedAsync(HttpClient owner, HttpClient client, string shareCode)
    {
        // The client asks to connect with the share code, and the owner's approval supplies the
        // session id.
        var request = await PostAsync<RequestDto>(client, "api/connect", new ConnectRequest(shareCode, "", "测试", 10));
        return (await PostAsync<RequestDto>(owner, $"api/requests/{request.Id}/approve", new ReasonRequest(""))).SessionId!.Value;
    }

    private async Task<bool> BoundAsync(string busId) =>
        (await _usbipd.GetStateAsync(default)).Single(item => item.BusId == busId).IsBound;

    /// <summary>
    /// Returns null only when the status equals orNull. When orNull is null the comparison never
    /// matches, and any non-success status throws.
    /// </summary>
    private static async Task<T> PostAsync<T>(HttpClient client, string path, object body, HttpStatusCode? orNull = null)
    {
        var response = await client.PostAsJsonAsync(path, body);
        return response.StatusCode == orNull ? default! : (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>())!;
    }

    private static async Task<T> Until<T>(Func<Task<T?>> attempt)
    {
        // An attempt runs first, then the deadline check, then a 100 ms pause. The first non-null
        // result within about 30 seconds is returned; otherwise the assert fails.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            if (await attempt() is { } value) return value;
            Assert.True(DateTime.UtcNow < deadline, "等了 30 秒还没有结果。");
        }
    }
}
