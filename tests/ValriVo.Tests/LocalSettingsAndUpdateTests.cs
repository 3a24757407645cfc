using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValriVo.Contracts;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Tests.Support;
using ValriVo.Web.Local;
using ValriVo.Web.Remote;

namespace ValriVo.Tests;

[Collection(RemoteServiceCollection.Name)]
public sealed class LocalSettingsAndUpdateTests(RemoteServiceFixture service) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder here.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("valrivo-local-").FullName;

    /// <summary>
    /// Deletes recursively, because the tests leave settings files and an updates subfolder behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>
    /// A local copy of the settings reply, so one record equality checks all three flags at once.
    /// </summary>
    private sealed record SettingsView(bool PreferDirect, bool StartWithSystem, bool AutoStartEnabled);

    /// <summary>和 Program.cs 桌面分支一样注册本机这几样，映射它们的端点。</summary>
    internal static async Task<WebApplication> HostAsync(Uri serviceUrl, string data, bool desktop)
    {
        var builder = WebApplication.CreateBuilder();
        // SingleUser follows the desktop flag, which is the only thing that differs between the
        // two hosting modes.
        builder.Services.AddSingleton(new RemoteServiceOptions { ServerBaseUrl = serviceUrl, SingleUser = desktop });
        // With desktop false, none of the local services exist, but the endpoints below are still
        // mapped; the 404 theory relies on them answering NotFound in that case.
        if (desktop)
        {
            builder.Services.AddSingleton<WindowsUsbIpdReadOnlyProbe>();
            builder.Services.AddSingleton<IUsbipdCli, UsbipdCli>();
            // A factory is used so LocalSettings reads and writes the per-test data folder.
            builder.Services.AddSingleton(services => new LocalSettings(data, services.GetRequiredService<ILogger<LocalSettings>>()));
            builder.Services.AddSingleton<AutoStart>();
            // UpdateService shares the same options and data folder; it keeps its downloads under
            // data/updates, as the update test checks.
            builder.Services.AddSingleton(services => new UpdateService(
                services.GetRequiredService<RemoteServiceOptions>(), data, services.GetRequiredService<ILogger<UpdateService>>()));
        }

        var app = builder.Build();
        // Port 0 lets the OS pick a free port; the real address is only known once the app has
        // started.
        app.Urls.Add("http://127.0.0.1:0");
        app.MapLocalUsbEndpoints();
        app.MapLocalSettingsEndpoints();
        app.MapUpdateEndpoints();
        // Started before returning, so app.Urls already holds the bound port that Client reads.
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The caller owns the client and disposes it.
    /// </summary>
    internal static HttpClient Client(WebApplication app) => new() { BaseAddress = new Uri(app.Urls.First()) };

    [Fact]
    public async Task Settings_changes_survive_a_restart()
    {
        // The first host is disposed at the end of this block before the second one starts, so
        // only what was written to disk can carry the settings across.
        await using (var app = await HostAsync(service.BaseUrl, _data, desktop: true))
        {
            using var client = Client(app);
            // Defaults on an empty folder: direct connection preferred, start with the system on,
            // autostart not yet enabled.
            Assert.Equal(new SettingsView(true, true, false), await client.GetFromJsonAsync<SettingsView>("/api/local/settings"));
            // PUT replies with the updated view, so the change is checked without a second GET.
            var changed = await client.PutAsJsonAsync("/api/local/settings", new { preferDirect = false, startWithSystem = false });
            Assert.Equal(new SettingsView(false, false, false), await changed.Content.ReadFromJsonAsync<SettingsView>());
        }

        // A new host on the same folder must read back the values that the first host saved.
        await using var restarted = await HostAsync(service.BaseUrl, _data, desktop: true);
        using var restartedClient = Client(restarted);
        Assert.Equal(new SettingsView(false, false, false), await restartedClient.GetFromJsonAsync<SettingsView>("/api/local/settings"));
    }

    /// <summary>
    /// Every local path must answer 404 when the host was built without the desktop services.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/local/settings")]
    [InlineData("GET", "/api/local/update")]
    [InlineData("GET", "/api/local/usbipd")]
    public async Task Without_a_desktop_the_local_endpoints_answer_404(string method, string path)
    {
        await using var app = await HostAsync(service.BaseUrl, _data, desktop: false);
        using var client = Client(app);
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path))).StatusCode);
    }

    [Fact]
    public async Task An_offered_update_is_downloaded_and_verified_and_changed_bytes_are_refused()
    {
        // The file is named with the platform's release scheme and a version high enough that the
        // check offers it.
        var name = ReleasePlatforms.FileName(ReleasePlatforms.Find(UpdateService.PlatformId)!, "999.0.0");
        // offered is where the shared service serves update files from; downloaded is where
        // UpdateService is expected to store its copy.
        var (offered, downloaded) = (Path.Combine(service.UpdatesFolder, name), Path.Combine(_data, "updates", name));
        // 5000 random bytes, so the later replacements keep the same size but have a different
        // SHA-256.
        var bytes = RandomNumberGenerator.GetBytes(5000);
        File.WriteAllBytes(offered, bytes);
        try
        {
            await using var app = await HostAsync(service.BaseUrl, _data, desktop: true);
            using var client = Client(app);
            // A single check call both finds the release and downloads and verifies it; "ready"
            // means the file is already in place.
            var state = await (await client.PostAsync("/api/local/update/check", null)).Content.ReadFromJsonAsync<UpdateState>();
            Assert.Equal(("ready", "999.0.0"), (state!.Status, state.LatestVersion));
            Assert.Equal(bytes, File.ReadAllBytes(downloaded));
            Assert.Equal("ready", (await client.GetFromJsonAsync<UpdateState>("/api/local/update"))!.Status);

            // Linux 上不自己装，让用户用软件包管理器装。
            var install = await client.PostAsync("/api/local/update/install", null);
            // Install is refused with 409 Conflict, and the body mentions the package manager.
            Assert.Equal(HttpStatusCode.Conflict, install.StatusCode);
            Assert.Contains("软件包管理器", await install.Content.ReadAsStringAsync());

            // 问过清单之后文件又变了：大小一样，SHA-256 不一样。
            var updates = app.Services.GetRequiredService<UpdateService>();
            // With new bytes on the service, a fresh check reports "available" rather than
            // "ready", because the downloaded copy no longer matches.
            File.WriteAllBytes(offered, RandomNumberGenerator.GetBytes(5000));
            Assert.Equal("available", (await updates.CheckAsync(CancellationToken.None)).Status);
            // The bytes change again after the check, so the download sees a hash that differs
            // from what the check recorded.
            File.WriteAllBytes(offered, RandomNumberGenerator.GetBytes(5000));
            state = await updates.DownloadAsync(CancellationToken.None);
            Assert.Equal("failed", state.Status);
            Assert.Contains("SHA-256", state.Message);
            // The file that failed verification is removed, and TryInstall then has nothing to
            // install.
            Assert.False(File.Exists(downloaded));
            Assert.False(updates.TryInstall(out _));
        }
        finally
        {
            // The service fixture is shared by the whole collection, so the offered file must go,
            // or later tests would see it too.
            File.Delete(offered);
        }
    }

    [Fact]
    public async Task A_check_that_fails_after_a_verified_download_leaves_it_ready_to_install()
    {
        // A private service instance, so it can be shut down without breaking the shared fixture.
        var own = new RemoteServiceFixture();
        await own.InitializeAsync();
        var name = ReleasePlatforms.FileName(ReleasePlatforms.Find(UpdateService.PlatformId)!, "999.0.1");
        File.WriteAllBytes(Path.Combine(own.UpdatesFolder, name), RandomNumberGenerator.GetBytes(500));
        await using var app = await HostAsync(own.BaseUrl, _data, desktop: true);
        using var client = Client(app);
        // The first check downloads and verifies the file while the service is still reachable.
        Assert.Equal("ready", (await (await client.PostAsync("/api/local/update/check", null)).Content.ReadFromJsonAsync<UpdateState>())!.Status);

        await own.DisposeAsync(); // 服务连不上了
        // A check that cannot reach the service keeps the verified download and still reports
        // "ready".
        Assert.Equal("ready", (await (await client.PostAsync("/api/local/update/check", null)).Content.ReadFromJsonAsync<UpdateState>())!.Status);
        // Install still gets as far as the platform's package-manager refusal, which shows the
        // download is still counted as ready.
        Assert.Contains("软件包管理器", await (await client.PostAsync("/api/local/update/install", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_new_incoming_request_is_written_to_the_log_once()
    {
        // Sets the scene on the service: an owner heartbeats one device, and a second user asks to
        // use it for 30 minutes.
        var owner = await service.SignInAsync("13800007311", "WATCH-OWNER");
        using var ownerClient = service.CreateClient(owner.Token);
        (await ownerClient.PostAsJsonAsync("api/host/heartbeat", new HeartbeatRequest("1.0.0", false,
            [new UsbReport("1-1", @"USB\VID_096E&PID_0703\W7311", "096E", "0703", "W7311", "飞天", "看门钥匙", "", "ok")]))).EnsureSuccessStatusCode();
        var share = (await ownerClient.GetFromJsonAsync<List<ShareDto>>("api/shares"))!.First(item => item.Product == "看门钥匙");
        var requester = await service.SignInAsync("13800007322", "WATCH-REQUESTER");
        using var requesterClient = service.CreateClient(requester.Token);
        (await requesterClient.PostAsJsonAsync("api/connect", new ConnectRequest(share.ShareCode, "", "报税", 30))).EnsureSuccessStatusCode();

        // The account service is signed in as the owner with a store in the temporary folder, so
        // the watcher polls that owner's requests.
        var accounts = new RemoteAccountService(new RemoteServiceOptions { ServerBaseUrl = service.BaseUrl, SingleUser = true },
            new DeviceStateStore(_data), NullLogger<RemoteAccountService>.Instance);
        accounts.SignIn(owner);
        var log = new CaptureLog();
        // FastTime shortens the watcher's timer waits, so a few polls fit within the waits below.
        using var watcher = new RequestWatcher(accounts, log, new FastTime());
        await watcher.StartAsync(CancellationToken.None);
        // Waits up to 50 × 100 ms = 5 s for the first log line.
        for (var wait = 0; wait < 50 && log.Lines.IsEmpty; wait++) await Task.Delay(100);
        await Task.Delay(1000); // 再轮询几次，同一条不再记
        await watcher.StopAsync(CancellationToken.None);

        // Exactly one line after several more polls means the same request is not logged a second
        // time.
        var line = Assert.Single(log.Lines);
        // The line must name the device, the requester, the purpose and the duration in minutes.
        foreach (var part in new[] { "看门钥匙", requester.DisplayName, "报税", "30 分钟" }) Assert.Contains(part, line);
    }

    /// <summary>等待缩短一百倍。</summary>
    private sealed class FastTime : TimeProvider
    {
        /// <summary>
        /// Only the first delay is divided, for example 10 s becomes 100 ms; the repeat period
        /// passes through unchanged.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, dueTime / 100, period);
    }

    /// <summary>
    /// Keeps every formatted message at Information level or above; a ConcurrentQueue is used
    /// because the watcher logs on its own thread while the test reads.
    /// </summary>
    private sealed class CaptureLog : ILogger<RequestWatcher>
    {
        public ConcurrentQueue<string> Lines { get; } = new();

        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) Lines.Enqueue(formatter(state, exception));
        }
    }
}

[Collection(UsbStandInCollection.Name)]
public sealed class LocalUsbViewTests(UsbStandInFixture usb)
{
    [Fact]
    public async Task The_usbipd_view_lists_what_usbipd_sees()
    {
        // Called before the host is built.
        usb.Apply();
        // 只读 usbipd：不碰服务，也不写数据目录。
        await using var app = await LocalSettingsAndUpdateTests.HostAsync(new Uri("http://127.0.0.1:1/"), usb.Folder, desktop: true);
        using var client = LocalSettingsAndUpdateTests.Client(app);
        // The service address is an unreachable port, so this view must work without the service.
        var view = await client.GetFromJsonAsync<UsbIpdProbeResult>("/api/local/usbipd");
        Assert.True(view!.Available);
        // The device reported with bus id 1-1 must appear with its full instance id.
        Assert.Contains(view.Devices, device => device is { BusId: "1-1", InstanceId: @"USB\VID_096E&PID_0703\TK2026A001" });
    }
}
