using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ValriVo.Contracts;
using ValriVo.Web.Remote;

namespace ValriVo.Web.Local;

/// <summary>更新的状态。Status：unchecked 还没查过，latest 已是最新，available 有新版本还没下载，ready 已下载并校验好，failed 出了问题（见 Message）。</summary>
public sealed record UpdateState(string Status, string CurrentVersion, string? LatestVersion = null, string? Notes = null, string? Message = null);

/// <summary>向无界CA服务问这个平台、这个版本有没有更新；有就下载到数据目录的 updates，大小和 SHA-256 都对上才留下。</summary>
public sealed class UpdateService(RemoteServiceOptions options, string dataDirectory, ILogger<UpdateService> logger)
{
    public static readonly string CurrentVersion =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { BaseAddress = options.ServerBaseUrl, Timeout = TimeSpan.FromMinutes(10) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AppUpdateDto? _offer;

    public UpdateState State { get; private set; } = new("unchecked", CurrentVersion);

    public static string PlatformId
    {
        get
        {
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            return OperatingSystem.IsWindows() ? $"windows-{arch}" : OperatingSystem.IsMacOS() ? $"macos-{arch}" : $"linux-{arch}-deb";
        }
    }

    /// <summary>问服务这个平台、这个版本有没有更新（不下载）。</summary>
    public Task<UpdateState> CheckAsync(CancellationToken cancellationToken) => GuardAsync(async () =>
    {
        var offer = await _http.GetFromJsonAsync<AppUpdateDto>(
            $"api/updates/{PlatformId}?version={Uri.EscapeDataString(CurrentVersion)}", Json, cancellationToken)
            ?? throw new JsonException("服务没有返回更新信息。");
        _offer = offer.Available ? offer : null;
        return new(offer.Available ? "available" : "latest", CurrentVersion, offer.LatestVersion, offer.Notes);
    }, cancellationToken);

    /// <summary>下载查到的新版本；大小和 SHA-256 都对上才留下，已经下好的不重下。</summary>
    public Task<UpdateState> DownloadAsync(CancellationToken cancellationToken) => GuardAsync(async () =>
    {
        if (_offer is not { } offer)
        {
            return State;
        }

        var file = FileFor(offer);
        if (!await MatchesAsync(file, offer, cancellationToken))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var source = await _http.GetStreamAsync(offer.DownloadPath, cancellationToken))
            await using (var target = File.Create(file))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            if (!await MatchesAsync(file, offer, cancellationToken))
            {
                File.Delete(file);
                logger.LogWarning("下载的更新 {Version} 大小或 SHA-256 对不上，已删除", offer.LatestVersion);
                return new("failed", CurrentVersion, offer.LatestVersion, offer.Notes, "下载的更新文件校验没通过（大小或 SHA-256 对不上），已删除，稍后会重新下载。");
            }

            logger.LogInformation("已下载并校验更新 {Version}：{File}", offer.LatestVersion, file);
        }

        return new("ready", CurrentVersion, offer.LatestVersion, offer.Notes, "新版本已下载好，可以安装。");
    }, cancellationToken);

    /// <summary>查更新，有新版本就下载。</summary>
    public async Task<UpdateState> RefreshAsync(CancellationToken cancellationToken) =>
        await CheckAsync(cancellationToken) is { Status: "available" } ? await DownloadAsync(cancellationToken) : State;

    /// <summary>启动下载好的安装程序；Linux 上请用户用系统的软件包管理器装。</summary>
    public bool TryInstall(out string message)
    {
        if (State.Status != "ready" || _offer is not { } offer)
        {
            message = "还没有下载好的新版本。";
            return false;
        }

        var file = FileFor(offer);

        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            message = $"Linux 上请用系统的软件包管理器安装已下载的 {file}（例如 sudo apt install {file}）。";
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();
            logger.LogInformation("已启动更新安装程序 {File}", file);
            message = "安装程序已启动，请按提示完成安装。";
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            logger.LogWarning("更新安装程序没有启动：{Message}", exception.Message);
            message = "安装程序没有启动起来，请稍后再试。";
            return false;
        }
    }

    private string FileFor(AppUpdateDto offer) => Path.Combine(dataDirectory, "updates",
        Path.GetFileName(ReleasePlatforms.FileName(ReleasePlatforms.Find(PlatformId)!, offer.LatestVersion)));

    private async Task<UpdateState> GuardAsync(Func<Task<UpdateState>> step, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return State = await step();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or UnauthorizedAccessException
                                              or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("检查或下载更新没有完成：{Message}", exception.Message);
            // 已经下载并校验好的新版本不因为这次没查成就作废。
            return State = State.Status == "ready" ? State : State with { Status = "failed", Message = "检查或下载更新没有完成，请稍后再试。" };
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<bool> MatchesAsync(string file, AppUpdateDto offer, CancellationToken cancellationToken)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != offer.Size)
        {
            return false;
        }

        await using var stream = File.OpenRead(file);
        return string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)), offer.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>启动时查一次更新，之后每隔几个小时再查；出错只记日志。</summary>
public sealed class UpdateChecker(UpdateService updates) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(4));
        do
        {
            await updates.RefreshAsync(stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

/// <summary>更新的状态、立即检查、安装。</summary>
public static class UpdateEndpoints
{
    public static IEndpointRouteBuilder MapUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/local/update", (IServiceProvider services) =>
            services.GetService<UpdateService>() is { } updates ? Results.Ok(updates.State) : Results.NotFound());
        app.MapPost("/api/local/update/check", async (IServiceProvider services, CancellationToken ct) =>
            services.GetService<UpdateService>() is { } updates ? Results.Ok(await updates.RefreshAsync(ct)) : Results.NotFound());
        app.MapPost("/api/local/update/install", (IServiceProvider services) =>
        {
            if (services.GetService<UpdateService>() is not { } updates)
            {
                return Results.NotFound();
            }

            return updates.TryInstall(out var message)
                ? Results.Ok(new { started = true, message })
                : Results.Json(new { code = "update_install_unavailable", message }, statusCode: StatusCodes.Status409Conflict);
        });
        return app;
    }
}
