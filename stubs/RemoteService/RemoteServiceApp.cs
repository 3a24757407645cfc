// Stand-in for the ValriVo service (a server that commands other machines, with SMS sign-in and ad services inside);
// the real service is not in this repository. This file builds the program and maps every path it serves.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ValriVo.Contracts;

namespace ValriVo.RemoteService;

/// <summary>ads.json：广告内容与各机构的保费费率（年费率 × 担保金额，不低于最低保费）。</summary>
internal sealed record AdsFile(AdsDto Ads, IReadOnlyList<QuoteRate> Rates);

internal sealed record QuoteRate(string InstitutionName, decimal Rate, decimal Minimum);

public static class RemoteServiceApp
{
    public const string DefaultUrl = "http://127.0.0.1:5180";

    /// <summary>建好服务（未启动）；设置 Stun:Host、Stun:Port、Updates:Folder、Link:ControlUrl，--urls 改监听地址。</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(RemoteServiceApp).Assembly.GetName().Name,
        });
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = true);
        var config = builder.Configuration;
        var stunHost = config["Stun:Host"] is { Length: > 0 } host ? host : "127.0.0.1";
        var stun = new StunResponder(stunHost, config.GetValue("Stun:Port", 3478));
        var updates = config["Updates:Folder"] is { Length: > 0 } folder ? folder : Path.Combine(AppContext.BaseDirectory, "updates");
        var ads = JsonSerializer.Deserialize<AdsFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ads.json")), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("ads.json 为空。");

        builder.Services.AddSingleton(services => new ServiceState(services.GetRequiredService<ILoggerFactory>().CreateLogger("ValriVo.RemoteService"),
            stunHost, stun.Port, services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));

        var app = builder.Build();
        var stopping = app.Lifetime.ApplicationStopping;
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ValriVo.RemoteService");
        var state = app.Services.GetRequiredService<ServiceState>();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            _ = stun.RunAsync(stopping);
            _ = SweepAsync(state, stopping);
            logger.LogInformation("ValriVo 服务替身已启动：{Urls}，STUN {Host}:{Port}，更新目录 {Folder}",
                string.Join(", ", app.Urls), stunHost, stun.Port, updates);
        });
        stopping.Register(state.CloseAll);
        app.Lifetime.ApplicationStopped.Register(stun.Dispose);

        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiException exception)
            {
                await Results.Json(new ApiError(exception.Code, exception.Message), statusCode: exception.Status).ExecuteAsync(context);
            }
            catch (BadHttpRequestException exception)
            {
                await Results.Json(new ApiError("request_invalid", "请求内容无法识别。"), statusCode: exception.StatusCode).ExecuteAsync(context);
            }
        });
        app.UseWebSockets();

        app.MapPost("api/auth/sms-code", (SmsCodeRequest request) => state.SendSms(request.PhoneNumber));
        app.MapPost("api/auth/sms-login", (SmsLoginRequest request) => state.SmsLogin(request));
        app.MapPost("api/auth/password-login", (PasswordLoginRequest request) => state.PasswordLogin(request));
        app.MapPost("api/auth/logout", (Caller me) => NoContent(() => state.Logout(me)));

        app.MapGet("api/account", (Caller me) => state.Account(me));
        app.MapPost("api/account/sms-code", (Caller me) => state.SendSms(me.User.Phone));
        app.MapPut("api/account/password", (SetPasswordRequest request, Caller me) =>
            NoContent(() => state.SetPassword(me, request)));

        app.MapGet("api/shares", (Caller me) => state.Shares(me));
        app.MapPut("api/shares/{id:guid}/sharing", (Guid id, SharingRequest request, Caller me) =>
            state.ChangeShare(me, id, share => share.Enabled = request.ShareEnabled));
        app.MapPut("api/shares/{id:guid}/password", (Guid id, SharePasswordRequest request, Caller me) =>
            state.ChangeShare(me, id, share =>
                share.PasswordHash = string.IsNullOrEmpty(request.Password) ? null : Passwords.Hash(request.Password)));
        app.MapPut("api/shares/{id:guid}/name", (Guid id, RenameRequest request, Caller me) =>
            state.ChangeShare(me, id, share => share.Name = string.IsNullOrWhiteSpace(request.DisplayName)
                ? throw new ApiException(400, "name_invalid", "请输入名称。")
                : request.DisplayName.Trim()));
        app.MapPost("api/shares/resolve", (ResolveShareRequest request, Caller me) => state.Resolve(request.ShareCode));

        app.MapGet("api/ads", (Caller me) => ads.Ads);
        app.MapPost("api/ads/premium-quote", (PremiumQuoteQuery query, Caller me) => Quote(ads.Rates, query));

        app.MapPost("api/connect", (ConnectRequest request, Caller me) => state.Connect(me, request));
        app.MapGet("api/requests", (Caller me) => state.Requests(me));
        foreach (var decision in new[] { "approve", "reject", "cancel" })
        {
            app.MapPost($"api/requests/{{id:guid}}/{decision}", (Guid id, ReasonRequest? request, Caller me) =>
                state.Decide(me, id, decision, request?.Reason));
        }

        app.MapGet("api/sessions", (Caller me) => state.Sessions(me));
        app.MapGet("api/sessions/{id:guid}", (Guid id, Caller me) => state.ReadSession(me, id));
        app.MapPost("api/sessions/{id:guid}/release", (Guid id, Caller me) => state.Release(me, id));
        app.MapPost("api/sessions/{id:guid}/ticket", (Guid id, Caller me, HttpContext context) =>
            state.Ticket(me, id, BaseUrl(context, true) + "relay"));
        app.MapPost("api/sessions/{id:guid}/confirm", (Guid id, ConfirmRequest request, Caller me) =>
            state.Confirm(me, id, request));
        app.MapPut("api/sessions/{id:guid}/direct/candidates", (Guid id, DirectCandidates request, Caller me) =>
            NoContent(() => state.PutCandidates(me, id, request)));
        app.MapGet("api/sessions/{id:guid}/direct/candidates", async (Guid id, int? wait, Caller me, CancellationToken cancellationToken) =>
            OkOrNoContent(await state.WaitCandidatesAsync(me, id, wait ?? 0, cancellationToken)));

        app.MapPost("api/host/heartbeat", (HeartbeatRequest request, Caller me) => state.Heartbeat(me, request));
        app.MapGet("api/host/work", async (int? wait, Caller me, HttpContext context) =>
            OkOrNoContent(await state.WaitWorkAsync(me, wait ?? 0, BaseUrl(context, true) + "relay", context.RequestAborted)));
        app.MapPost("api/host/work/{id:guid}/result", (Guid id, HostWorkResult request, Caller me) =>
            NoContent(() => state.WorkResult(me, id, request)));
        app.MapPost("api/host/samples", (UsbOpeningSample request, Caller me) =>
            NoContent(() => state.AddSample(me, request)));

        app.MapGet("api/updates/{platformId}", (string platformId, string? version) => Manifest(updates, platformId, version));
        app.MapGet("api/updates/files/{name}", (string name) =>
            name == Path.GetFileName(name) && File.Exists(Path.Combine(updates, name))
                ? Results.File(Path.GetFullPath(Path.Combine(updates, name)), "application/octet-stream")
                : throw new ApiException(404, "update_not_found", "没有找到这个安装包。"));
        app.MapGet("api/link/config", (Caller me, HttpContext context) =>
            new LinkConfig(config["Link:ControlUrl"] is { Length: > 0 } url ? url : BaseUrl(context, false) + "link", me.User.LinkKey));
        app.Map("relay", (HttpContext context) => RelayPair.AcceptAsync(context, state));
        return app;
    }

    private static IResult NoContent(Action action)
    {
        action();
        return Results.NoContent();
    }

    private static IResult OkOrNoContent<T>(T? value) where T : class => value is null ? Results.NoContent() : Results.Ok(value);

    private static string BaseUrl(HttpContext context, bool webSocket) =>
        $"{(webSocket ? (context.Request.IsHttps ? "wss" : "ws") : context.Request.Scheme)}://{context.Request.Host}{context.Request.PathBase}/";

    private static async Task SweepAsync(ServiceState state, CancellationToken stopping)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                state.Sweep();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>各机构报价：担保金额（元）× 年费率 × 保函期限（月，缺省 12）/ 12，不低于最低保费，由低到高。</summary>
    private static List<PremiumQuoteItem> Quote(IReadOnlyList<QuoteRate> rates, PremiumQuoteQuery query)
    {
        if (!decimal.TryParse(query.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            throw new ApiException(400, "amount_invalid", "请输入正确的担保金额。");
        }
        var months = int.TryParse(query.GuaranteeValidity, out var value) && value > 0 ? value : 12;
        return rates.Select(rate => new PremiumQuoteItem(rate.InstitutionName,
                Math.Round(Math.Max(rate.Minimum, amount * rate.Rate * months / 12m), 2)))
            .OrderBy(item => item.Premium).ToList();
    }

    /// <summary>更新清单：目录里按 ReleasePlatforms.FileName 命名、版本最高的文件；比调用方的版本新时 Available。</summary>
    private static AppUpdateDto Manifest(string folder, string platformId, string? version)
    {
        var platform = ReleasePlatforms.Find(platformId) ?? throw new ApiException(404, "platform_unknown", "不支持这个平台。");
        if (!Version.TryParse(version?.Split('-', '+')[0], out var current))
        {
            throw new ApiException(400, "version_invalid", "版本号不正确。");
        }
        var pattern = ReleasePlatforms.FileName(platform, "\n").Split('\n');
        (string Path, string Version, Version Parsed)? latest = null;
        foreach (var path in Directory.Exists(folder) ? Directory.EnumerateFiles(folder) : [])
        {
            var name = Path.GetFileName(path);
            if (name.Length > pattern[0].Length + pattern[1].Length && name.StartsWith(pattern[0], StringComparison.Ordinal)
                && name.EndsWith(pattern[1], StringComparison.Ordinal)
                && Version.TryParse(name[pattern[0].Length..^pattern[1].Length], out var parsed) && parsed > (latest?.Parsed ?? current))
            {
                latest = (path, name[pattern[0].Length..^pattern[1].Length], parsed);
            }
        }
        if (latest is not { } found)
        {
            return new AppUpdateDto(false, version!, "", "", 0, "");
        }
        using var stream = File.OpenRead(found.Path);
        var notes = Path.ChangeExtension(found.Path, ".txt");
        return new AppUpdateDto(true, found.Version, File.Exists(notes) ? File.ReadAllText(notes).Trim() : "",
            "api/updates/files/" + Uri.EscapeDataString(Path.GetFileName(found.Path)), stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
    }
}
