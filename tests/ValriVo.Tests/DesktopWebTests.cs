/*
 * Starts the web app as a separate process against the shared remote service and compares desktop
 * mode, started with a token, with server mode, started without one. The desktop tests cover the
 * loopback binding, the token, Host and Origin guards, the desktop-only endpoints and the
 * diagnostic zip. One test drives DiagnosticLog directly to check how its files rotate.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ValriVo.Tests.Support;

namespace ValriVo.Tests;

/// <summary>
/// Tests in this collection share one RemoteServiceFixture, and xUnit runs them one after another
/// rather than in parallel.
/// </summary>
[Collection(RemoteServiceCollection.Name)]
public class DesktopWebTests(RemoteServiceFixture service)
{
    /// <summary>
    /// Passing this to StartAsync turns on desktop mode, and passing the same value to CreateClient
    /// gives a client that the guard accepts.
    /// </summary>
    private const string Token = "desktop-secret";

    [Fact]
    public async Task Desktop_mode_hands_over_on_loopback_and_guards_every_request()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl, Token);
        using var anonymous = app.CreateClient();
        using var signed = app.CreateClient(Token);

        var health = await anonymous.GetFromJsonAsync<JsonElement>("healthz");
        var withoutCookie = await anonymous.GetAsync("api/inventory");
        // Both requests go through the signed client, so the 403s asserted below come from the
        // Host and Origin checks and not from a missing token.
        using var otherHost = new HttpRequestMessage(HttpMethod.Get, "api/inventory") { Headers = { Host = "localhost" } };
        using var otherOrigin = new HttpRequestMessage(HttpMethod.Get, "api/inventory") { Headers = { { "Origin", "http://evil.example" } } };

        Assert.Equal("127.0.0.1", app.BaseUrl.Host);
        Assert.True(health.GetProperty("loopbackOnly").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, withoutCookie.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await signed.SendAsync(otherHost)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await signed.SendAsync(otherOrigin)).StatusCode);

        var status = await signed.GetFromJsonAsync<JsonElement>("api/inventory/status");
        Assert.Equal("unavailable", status.GetProperty("code").GetString());
        Assert.Contains("Windows", status.GetProperty("message").GetString());
        var capabilities = await signed.GetFromJsonAsync<JsonElement>("api/desktop/capabilities");
        Assert.True(capabilities.GetProperty("desktop").GetBoolean());
    }

    [Fact]
    public async Task Server_mode_has_no_local_inventory_and_no_desktop()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl);
        using var client = app.CreateClient();

        // In server mode the inventory call still answers 200, with no devices and an unavailable
        // status that mentions the desktop program, while the desktop routes answer 404.
        var inventory = await client.GetFromJsonAsync<JsonElement>("api/inventory");

        Assert.Equal(0, inventory.GetProperty("devices").GetArrayLength());
        Assert.Equal("unavailable", inventory.GetProperty("status").GetProperty("code").GetString());
        Assert.Contains("桌面程序", inventory.GetProperty("status").GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/desktop/capabilities")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("api/local/diagnostics/export", null)).StatusCode);
    }

    [Fact]
    public async Task Diagnostic_export_zips_the_state_summary_and_the_log_with_the_page_error()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl, Token);
        using var client = app.CreateClient(Token);

        // The post answers 204, and the page error must then reappear in the zipped log as a line
        // with Source and Message.
        var logged = await client.PostAsJsonAsync("api/local/diagnostics/client-log", new { message = "按钮点不动", source = "settings.js" });
        var export = await (await client.PostAsync("api/local/diagnostics/export", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.NoContent, logged.StatusCode);
        // The zip's path is built from the folder and file the export returns. Its summary reports
        // not signed in, because this process never logged in.
        using var zip = ZipFile.OpenRead(Path.Combine(export.GetProperty("folder").GetString()!, export.GetProperty("file").GetString()!));
        using var summary = new StreamReader(zip.GetEntry("当前状态.txt")!.Open());
        Assert.Contains("是否已登录：否", await summary.ReadToEndAsync());
        var log = zip.Entries.Single(entry => entry.FullName.StartsWith("logs/wujieca-", StringComparison.Ordinal));
        using var logText = new StreamReader(log.Open());
        Assert.Contains("页面出错 Source=settings.js Message=按钮点不动", await logText.ReadToEndAsync());
    }

    [Fact]
    public void Diagnostic_log_keeps_ten_files_and_removes_the_oldest_part_of_a_day_first()
    {
        // Ten 5 MiB parts (5L << 20 = 5,242,880 bytes) are made for the local date: the bare day
        // name for part 0, and -01 to -09 for the rest.
        var data = Directory.CreateTempSubdirectory().FullName;
        var logs = Directory.CreateDirectory(Path.Combine(data, "logs")).FullName;
        var day = TimeProvider.System.GetLocalNow().ToString("yyyyMMdd");
        for (var part = 0; part < 10; part++)
        {
            using var full = File.Create(Path.Combine(logs, part == 0 ? $"wujieca-{day}.log" : $"wujieca-{day}-{part:00}.log"));
            full.SetLength(5L << 20);
        }

        // The using block disposes the log before the folder is deleted.
        using (var log = new ValriVo.Web.Diagnostics.DiagnosticLog(data))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(log.CreateLogger("Test"), "第十一份");
            // After one more write only -01 to -10 remain. The bare day file, the oldest part, was
            // removed, so ten files are kept.
            Assert.Equal(Enumerable.Range(1, 10).Select(part => $"wujieca-{day}-{part:00}.log"), log.Files().Select(Path.GetFileName));
        }

        Directory.Delete(data, true);
    }
}

[Collection(UsbStandInCollection.Name)]
public class DesktopComponentTests(UsbStandInFixture usb, RemoteServiceFixture service)
{
    [Fact]
    public async Task Local_components_check_finds_usbipd_and_says_what_is_missing()
    {
        // The USB fixture's environment lets the process find usbipd. With no account signed in,
        // the expected order is: sharing component ready, access component not ready, account not
        // ready.
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl, "desktop-secret", usb.Environment);
        using var client = app.CreateClient("desktop-secret");

        var components = await client.GetFromJsonAsync<ValriVo.Web.Local.LocalComponentStatus[]>("api/local/components");

        Assert.Equal([("共享组件", true), ("接入组件", false), ("账号", false)], components!.Select(item => (item.Name, item.Ready)));
    }
}
