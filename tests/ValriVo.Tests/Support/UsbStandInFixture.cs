/*
 * Prepares the usbipd and usbip tools from stubs/bin for a collection. It puts that folder first
 * on PATH, points both state variables at files in a temp folder and applies them to the test
 * process. It then starts `usbipd server` on port 3240 and treats the first line on standard
 * output as ready. Teardown detaches any usbip ports still listed, kills the server and deletes
 * the folder.
 */
using System.Diagnostics;
using ValriVo.Infrastructure.WindowsUsb;

namespace ValriVo.Tests.Support;

/// <summary>usbipd 服务只能有一个（3240 端口），要它的测试都进这一组；这一组也带一个服务替身。</summary>
[CollectionDefinition(Name)]
public sealed class UsbStandInCollection : ICollectionFixture<UsbStandInFixture>, ICollectionFixture<RemoteServiceFixture>
{
    public const string Name = "UsbStandIn";
}

/// <summary>
/// usbipd、usbip 替身：stubs/bin 放到 PATH 最前，两个状态文件放进临时目录，
/// 并在 127.0.0.1:3240 启动 <c>usbipd server</c>。测试进程的环境变量在初始化时就设好。
/// </summary>
public sealed class UsbStandInFixture : IAsyncLifetime
{
    public const int ServerPort = 3240;
    private Process? _server;

    /// <summary>
    /// Static, so it is searched once per test process; DesktopWebProcess also uses it to find the
    /// source tree.
    /// </summary>
    public static string StubsBin { get; } = FindStubsBin();

    public string Folder { get; } = Directory.CreateTempSubdirectory("valrivo-usb-").FullName;

    public string UsbipdStatePath => Path.Combine(Folder, "usbipd.json");

    public string UsbipStatePath => Path.Combine(Folder, "usbip.json");

    /// <summary>子进程（如桌面模式的 Desktop.Web）要用的环境变量。</summary>
    public IReadOnlyDictionary<string, string> Environment => new Dictionary<string, string>
    {
        ["PATH"] = string.Join(Path.PathSeparator, (System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Where(folder => folder != StubsBin).Prepend(StubsBin)),
        ["USBIPD_STANDIN_STATE"] = UsbipdStatePath,
        ["USBIP_STANDIN_STATE"] = UsbipStatePath,
    };

    /// <summary>把 <see cref="Environment"/> 设到测试进程上。</summary>
    public void Apply()
    {
        foreach (var (name, value) in Environment) System.Environment.SetEnvironmentVariable(name, value);
    }

    public async Task InitializeAsync()
    {
        // The environment is set before the server starts, so the server, the test's own CLI
        // objects and child processes all use the same state files.
        Apply();
        var start = new ProcessStartInfo(Path.Combine(StubsBin, "usbipd")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "server", "--port", $"{ServerPort}" }) start.ArgumentList.Add(argument);
        _server = Process.Start(start)!;
        // WaitAsync throws TimeoutException after 30 s; a null line means standard output closed,
        // and standard error is put in the message.
        var ready = await _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
        if (ready is null) throw new InvalidOperationException($"usbipd 替身没有启动：{await _server.StandardError.ReadToEndAsync()}");
    }

    public async Task DisposeAsync()
    {
        var usbip = new UsbipClientCli();
        // Leftover attachments are detached while the server is still running.
        foreach (var port in await usbip.ListAsync(CancellationToken.None)) await usbip.DetachAsync(port.LocalPort, CancellationToken.None);
        _server?.Kill(entireProcessTree: true);
        _server?.Dispose();
        Directory.Delete(Folder, true);
    }

    private static string FindStubsBin()
    {
        // Walks up from the test binaries' folder to the root and takes the first stubs/bin that
        // contains a usbipd file.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var bin = Path.Combine(folder.FullName, "stubs", "bin");
            if (File.Exists(Path.Combine(bin, "usbipd"))) return bin;
        }
        throw new DirectoryNotFoundException("找不到 stubs/bin。");
    }
}
