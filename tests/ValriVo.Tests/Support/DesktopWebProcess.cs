/*
 * Starts the built Desktop.Web as a child dotnet process on a free port, with its own temp data
 * folder as HOME, and returns once it reports the address it listens on. With a token (desktop
 * mode) the address comes from the JSON after VALRIVO_READY on standard output. Without one it
 * comes from the "Now listening on: " line on standard error. Disposal kills the process tree and
 * deletes the data folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ValriVo.Tests.Support;

/// <summary>像用户那样启动 Desktop.Web：子进程；给了令牌就是桌面模式，读它在标准输出上交接的 VALRIVO_READY 那一行。</summary>
public sealed class DesktopWebProcess : IAsyncDisposable
{
    private readonly Process _process;

    private DesktopWebProcess(Process process, Uri baseUrl, string dataDirectory)
    {
        _process = process;
        BaseUrl = baseUrl;
        DataDirectory = dataDirectory;
    }

    public Uri BaseUrl { get; }

    public string DataDirectory { get; }

    public static async Task<DesktopWebProcess> StartAsync(Uri service, string? token = null, IReadOnlyDictionary<string, string>? environment = null)
    {
        var data = Directory.CreateTempSubdirectory("valrivo-desktop-").FullName;
        // StubsBin's parent is the stubs folder, so ".." leads to the folder holding src; only the
        // Debug net10.0 build is used.
        var program = Path.Combine(Path.GetDirectoryName(UsbStandInFixture.StubsBin)!, "..",
            "src", "Desktop.Web", "bin", "Debug", "net10.0", "Desktop.Web.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each item as one argument, so paths with spaces need no quoting.
        foreach (var argument in new[] { program, "--urls", "http://127.0.0.1:0", "--RemoteService:BaseUrl", service.ToString(),
                     "--RemoteService:DataDirectory", data, "--Logging:LogLevel:Microsoft.Hosting.Lifetime", "Information" })
            start.ArgumentList.Add(argument);
        start.Environment["HOME"] = data; // 桌面文件夹落在这次的临时目录里
        // Caller variables are applied after HOME and may replace it, but ASPNETCORE_ENVIRONMENT
        // and the token are set afterwards and always win.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        start.Environment["VALRIVO_DESKTOP_SESSION_TOKEN"] = token;
        var process = Process.Start(start)!;
        // 桌面模式的标准输出只有交接的那一行；日志（服务器模式的监听地址也在里面）写在标准错误上。
        var (handover, log) = token is not null ? (process.StandardOutput, process.StandardError) : (process.StandardError, process.StandardOutput);
        // The other stream is drained in the background so a full pipe cannot block the child.
        _ = log.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The 60 s token makes ReadLineAsync throw OperationCanceledException; if the stream ends
        // first, the loop exits to the throw below.
        while (await handover.ReadLineAsync(timeout.Token) is { } line)
        {
            // In desktop mode the first line must be the handover, so any other first line fails
            // the test.
            if (token is not null) Assert.StartsWith("VALRIVO_READY ", line);
            var address = token is not null
                ? JsonDocument.Parse(line["VALRIVO_READY ".Length..]).RootElement.GetProperty("baseUrl").GetString()
                : line.Contains("Now listening on: ") ? line[(line.IndexOf("http", StringComparison.Ordinal))..].Trim() : null;
            if (address is not null)
            {
                // The handover stream is also drained from here on, so later output cannot block
                // the child.
                _ = handover.ReadToEndAsync();
                // The trailing slash makes relative request paths resolve under the base address.
                return new DesktopWebProcess(process, new Uri(address.TrimEnd('/') + "/"), data);
            }
        }

        throw new InvalidOperationException("Desktop.Web 没有启动。");
    }

    /// <summary>桌面模式下的请求要带的会话 Cookie。</summary>
    public HttpClient CreateClient(string? sessionToken = null)
    {
        // With a session token the handler's cookie handling is turned off so the hand-written
        // Cookie header is sent as is; without one the normal cookie container is used.
        var client = new HttpClient(new HttpClientHandler { UseCookies = sessionToken is null }) { BaseAddress = BaseUrl };
        if (sessionToken is not null) client.DefaultRequestHeaders.Add("Cookie", "ValriVoDesktopSession=" + sessionToken);
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        Directory.Delete(DataDirectory, true);
    }
}
