/*
 * Configures and runs a local web host. One switch shapes its service graph: whether a desktop
 * session token is configured. With a token, it registers Windows USB inventory and control, local
 * settings, updates and a file-backed diagnostic log. On Windows it also registers the host relay
 * and client connection services, and every request must pass a loopback, same-origin and token
 * check. Without a token, local inventory reports itself unavailable. Remote options, device state
 * and the desktop-only services share one data directory. After startup with a token, it writes
 * one ready line with its loopback address and a per-run instance id to standard output.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValriVo.Application.Devices;
using ValriVo.Domain.Policies;
using ValriVo.Infrastructure.Devices;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web;
using ValriVo.Web.Host;
using ValriVo.Web.Local;
using ValriVo.Web.Remote;
using ValriVo.Web.Security;

public class Program
{
    private static void Main(string[] args)
    {
        // The token is read before the builder exists because it decides which services get
        // registered; null means no local desktop interface.
        var desktopSessionToken = DesktopSessionSecurity.ReadConfiguredToken();

        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddRazorPages();
        // HostMode carries the same token-present switch, so services can ask it rather than
        // re-read configuration.
        builder.Services.AddSingleton(new HostMode(desktopSessionToken is not null));
        builder.Services.AddSingleton<PersonalUsbPolicy>();
        builder.Services.AddSingleton<IPersonalEntitlementReader, BasicPersonalEntitlementReader>();

        if (desktopSessionToken is not null)
        {
            // These USB services exist only with a token, so resolving UsbKeyTakeover or
            // IUsbDeviceControl without one fails at resolve time.
            builder.Services.AddSingleton<IWindowsPnpProvider, WindowsPnpProvider>();
            builder.Services.AddSingleton<WindowsUsbTopologyMapper>();
            builder.Services.AddSingleton<WindowsUsbIpdReadOnlyProbe>();
            builder.Services.AddSingleton<ILocalUsbInventory, WindowsUsbInventorySource>();
            builder.Services.AddSingleton<IUsbipdCli, UsbipdCli>();
            builder.Services.AddSingleton<IUsbDeviceControl, WindowsUsbDeviceControl>();
            builder.Services.AddSingleton(new UsbKeyTakeoverOptions());
            builder.Services.AddSingleton<UsbKeyTakeover>();
        }
        else
        {
            // 没有本机界面时，本机库存给出可操作的“不可用”原因。
            builder.Services.AddSingleton<ILocalUsbInventory, UnavailableUsbInventory>();
        }
        // The catalog always finds an ILocalUsbInventory: the Windows source with a token, the
        // unavailable inventory otherwise.
        builder.Services.AddSingleton<IDeviceCatalogService, DeviceCatalogService>();

        var configuredData = builder.Configuration["RemoteService:DataDirectory"];
        // A missing or empty setting falls back to a "ValriVo" folder under the user's local
        // application data.
        var dataDirectory = configuredData is { Length: > 0 }
            ? configuredData
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriVo");

        // 服务器地址必须真的配置了，空值不算数。
        var baseUrl = builder.Configuration["RemoteService:BaseUrl"] is { Length: > 0 } configuredBase
            ? configuredBase
            : throw new InvalidOperationException("RemoteService:BaseUrl 没有配置。");
        builder.Services.AddSingleton(new RemoteServiceOptions
        {
            ServerBaseUrl = new Uri(baseUrl.TrimEnd('/') + "/"),
            SingleUser = desktopSessionToken is not null,
        });
        builder.Services.AddSingleton(new DeviceStateStore(dataDirectory));
        // TryAdd leaves any TimeProvider already registered in place and adds the system clock
        // only when none exists.
        builder.Services.TryAddSingleton(TimeProvider.System);

        if (desktopSessionToken is not null)
        {
            // Factory registrations let the data directory, which the container cannot supply, be
            // passed next to injected loggers, and defer construction until first resolve.
            builder.Services.AddSingleton(services =>
                new LocalSettings(dataDirectory, services.GetRequiredService<ILogger<LocalSettings>>()));
            builder.Services.AddSingleton<AutoStart>();
            builder.Services.AddSingleton<UpdateService>(services =>
                new UpdateService(
                    services.GetRequiredService<RemoteServiceOptions>(),
                    dataDirectory,
                    services.GetRequiredService<ILogger<UpdateService>>()));
            builder.Services.AddHostedService<UpdateChecker>();
            builder.Services.AddHostedService<RequestWatcher>();

            // 诊断日志在构建前就装上，让启动期的日志也落进文件。
            var diagnosticLog = new ValriVo.Web.Diagnostics.DiagnosticLog(dataDirectory, null);
            builder.Services.AddSingleton(diagnosticLog);
            builder.Logging.AddProvider(diagnosticLog);
        }

        builder.Services.AddSingleton<RemoteAccountService>();
        // ExtraCandidate resolves LinkSidecar on each call with GetService, so it yields null when
        // no sidecar is registered (no token, or not Windows) instead of throwing.
        builder.Services.AddSingleton(services => new DirectConnector(
            services.GetRequiredService<RemoteAccountService>(),
            services.GetRequiredService<ILogger<DirectConnector>>())
        { ExtraCandidate = sessionId => services.GetService<LinkSidecar>()?.CandidateFor(sessionId) });

        // Both the token and Windows are required; with a token on another system, the relay,
        // identity and client services below are absent.
        if (desktopSessionToken is not null && OperatingSystem.IsWindows())
        {
            builder.Services.AddSingleton<HostServerClient>();
            builder.Services.AddSingleton(new ValriVo.Windows.Usb.Identity.WindowsTokenIdentityOptions());
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenMiddlewareDiscovery,
                ValriVo.Windows.Usb.Identity.WindowsTokenMiddlewareDiscovery>();
            // Several implementations of one interface are kept. An IEnumerable resolve yields
            // them all in this order, while a single resolve gets the last one registered.
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenIdentitySource,
                ValriVo.Windows.Usb.Identity.WinSCardWindowsTokenIdentitySource>();
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenIdentitySource,
                ValriVo.Windows.Usb.Identity.Pkcs11WindowsTokenIdentitySource>();
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenIdentitySource,
                ValriVo.Windows.Usb.Identity.SkfWindowsTokenIdentitySource>();
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenIdentitySource,
                ValriVo.Windows.Usb.Identity.WindowsCertificateProviderIdentitySource>();
            builder.Services.AddSingleton<ValriVo.Windows.Usb.Identity.IWindowsTokenIdentityProvider,
                ValriVo.Windows.Usb.Identity.CompositeWindowsTokenIdentityProvider>();
            // The identity cache is a JSON file inside the shared data directory.
            builder.Services.AddSingleton(new HostUsbIdentityCache(
                Path.Combine(dataDirectory, "host-usb-identity.json")));
            builder.Services.AddSingleton<HostUsbIdentityResolver>();
            builder.Services.AddSingleton(services => new LinkSidecar(
                services.GetRequiredService<RemoteAccountService>(), dataDirectory,
                services.GetRequiredService<ILogger<LinkSidecar>>()));
            builder.Services.AddHostedService<LinkWarmup>();
            builder.Services.AddHostedService<HostHeartbeatWorker>();
            builder.Services.AddSingleton(services =>
            {
                var remoteAccounts = services.GetRequiredService<RemoteAccountService>();
                var directConnector = services.GetRequiredService<DirectConnector>();
                var localSettings = services.GetRequiredService<LocalSettings>();
                // AppVersion keeps the informational version up to the first '+', so
                // "1.4.2+abc123" becomes "1.4.2"; a missing attribute gives "unknown".
                return new HostRelaySessions(
                    services.GetRequiredService<UsbKeyTakeover>(),
                    services.GetRequiredService<ILogger<HostRelaySessions>>())
                {
                    DataDirectory = dataDirectory,
                    UploadSample = services.GetRequiredService<HostServerClient>().UploadSampleAsync,
                    AppVersion = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion.Split('+')[0] ?? "unknown",
                    // 只有本机设置里偏好直连时才尝试直连。
                    AcceptLink = (work, cancellationToken) =>
                    {
                        // Accepting a link needs direct info on the work item, PreferDirect set
                        // and a device account. If any is missing, a completed null task returns
                        // without touching LinkSidecar. The setting is read per call, so a change
                        // applies to the next session.
                        var account = work.Direct is not null && localSettings.PreferDirect
                            ? remoteAccounts.DeviceAccount : null;
                        return account is null ? Task.FromResult<Stream?>(null)
                            : services.GetRequiredService<LinkSidecar>().AcceptAsync(account, work, cancellationToken);
                    },
                    ConnectDirect = (work, cancellationToken) =>
                    {
                        // This path checks only PreferDirect and the account and passes
                        // work.Direct through as it is. It passes true where the client path below
                        // passes false.
                        var account = localSettings.PreferDirect
                            ? remoteAccounts.DeviceAccount : null;
                        return account is null ? Task.FromResult<ValriVo.Infrastructure.Direct.DirectPeer?>(null)
                            : directConnector.ConnectAsync(account, work.SessionId, work.Direct, true, cancellationToken: cancellationToken);
                    },
                };
            });
            // The relay sessions registered above are built lazily by the container when first
            // resolved.
            builder.Services.AddHostedService<HostWorkWorker>();

            builder.Services.AddSingleton<IUsbipClientCli, UsbipClientCli>();
            builder.Services.AddSingleton(services =>
            {
                var directConnector = services.GetRequiredService<DirectConnector>();
                return new ValriVo.Web.Client.ClientConnectionService(
                    services.GetRequiredService<RemoteAccountService>(),
                    services.GetRequiredService<IUsbipClientCli>(),
                    services.GetRequiredService<ILogger<ValriVo.Web.Client.ClientConnectionService>>())
                {
                    ConnectLink = async (account, ticket, cancellationToken) =>
                    {
                        // Candidates are fetched with an 8-second timeout. A null response becomes
                        // null candidates through the conditional access, and the sidecar still
                        // attempts the connection.
                        var accounts = services.GetRequiredService<RemoteAccountService>();
                        var candidates = await accounts.SendOptionalAsync<ValriVo.Contracts.DirectCandidates>(
                            account, HttpMethod.Get,
                            $"api/sessions/{ticket.Session.Id:D}/direct/candidates",
                            timeout: TimeSpan.FromSeconds(8), cancellationToken: cancellationToken);
                        return await services.GetRequiredService<LinkSidecar>().ConnectAsync(account, ticket, candidates?.Candidates, cancellationToken);
                    },
                    LinkIsDirect = (sessionId, cancellationToken) =>
                        services.GetRequiredService<LinkSidecar>().IsSessionDirectAsync(sessionId, cancellationToken),
                    ConnectDirect = (account, ticket, giveUpAfter, cancellationToken) =>
                        directConnector.ConnectAsync(account, ticket.Session.Id, ticket.Direct, false, giveUpAfter, cancellationToken),
                };
            });
        }

        // After Build no more services can be registered; everything below only configures the
        // request pipeline and endpoints.
        var app = builder.Build();
        // The task is not awaited, so startup proceeds at once and any exception from
        // AlignAutoStart is not observed here.
        Task.Run(() => LocalSettingsEndpoints.AlignAutoStart(app.Services));
        // Generated once per process, so each start reports a different instanceId in the ready
        // line even on the same address.
        var desktopInstanceId = Guid.NewGuid().ToString("N");

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
        }

        if (desktopSessionToken is not null)
        {
            app.Use(async (context, next) =>
            {
                // 只接受发往 127.0.0.1 的请求，并拒绝跨源请求。
                if (!string.Equals(context.Request.Host.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                var origin = context.Request.Headers.Origin.ToString();
                var selfOrigin = $"{context.Request.Scheme}://{context.Request.Host}";
                if (!string.IsNullOrEmpty(origin) && !string.Equals(origin, selfOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                // 启动探针是唯一免令牌请求；它只返回本机身份，其余请求都要会话令牌。
                if (context.Request.Path == "/healthz")
                {
                    await next();
                    return;
                }

                // A wrong or absent token gets 401, while wrong host or origin got 403 above.
                if (!DesktopSessionSecurity.IsAuthorized(context.Request, desktopSessionToken))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });
        }
        app.UseStaticFiles();
        app.UseRouting();

        if (desktopSessionToken is not null)
        {
            // One logger category, "Request", is created once and shared by every request the
            // middleware below handles.
            var requestLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Request");
            app.Use(async (context, next) =>
            {
                // Only /api paths are timed and logged; pages and assets pass straight through.
                if (!context.Request.Path.StartsWithSegments("/api")) { await next(); return; }
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Logging sits in finally, so a request whose handler throws is still logged with
                // whatever status code the response holds then.
                try { await next(); }
                finally
                {
                    var status = context.Response.StatusCode;
                    // 成功的查询不记，免得轮询把日志填满；出问题的那一条一定记。
                    var quietRead = HttpMethods.IsGet(context.Request.Method) && status < 400;
                    if (!quietRead) requestLogger.Log(status >= 400 ? LogLevel.Warning : LogLevel.Information,
                        "{Method} {Path} -> {Status} {ElapsedMs}ms", context.Request.Method, context.Request.Path.Value,
                        status, clock.ElapsedMilliseconds);
                }
            });
        }

        // Applies to every response, including static files. Vary is appended to keep any existing
        // values, while Cache-Control is replaced outright.
        app.Use(async (context, next) =>
        {
            // 按 HX-Request 声明 Vary，局部刷新片段不会被当成整页。
            context.Response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.Vary, "HX-Request");
            context.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = "no-store";
            await next();
        });

        // loopbackOnly reports whether the token-guarded mode is active; this endpoint is the one
        // that skips the token check above.
        app.MapGet("/healthz", () => Results.Ok(new { status = "ok", service = "valrivo-web", loopbackOnly = desktopSessionToken is not null }));

        app.MapGet("/api/inventory", async (IDeviceCatalogService devices, CancellationToken cancellationToken) =>
        {
            return Results.Ok(await devices.GetInventoryAsync(cancellationToken));
        });
        app.MapGet("/api/inventory/status", async (IDeviceCatalogService devices, CancellationToken cancellationToken) =>
        {
            return Results.Ok(await devices.GetInventoryStatusAsync(cancellationToken));
        });

        app.MapGet("/api/devices", async (IDeviceCatalogService devices, CancellationToken cancellationToken) =>
        {
            return Results.Ok(await devices.ListLocalUsbDevicesAsync(cancellationToken));
        });
        // An unknown id yields 404 rather than a null body.
        app.MapGet("/api/devices/{id}", async (string id, IDeviceCatalogService devices, CancellationToken cancellationToken) =>
        {
            var detail = await devices.GetUsbDeviceAsync(id, cancellationToken);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        RemoteEndpoints.MapRemoteAccountEndpoints(app);

        PersonalEndpoints.MapPersonalEndpoints(app);

        LocalUsbEndpoints.MapLocalUsbEndpoints(app);

        LocalComponentEndpoints.MapLocalComponentEndpoints(app);

        LocalSettingsEndpoints.MapLocalSettingsEndpoints(app);

        UpdateEndpoints.MapUpdateEndpoints(app);

        ValriVo.Web.Diagnostics.DiagnosticEndpoints.MapDiagnosticEndpoints(app);

        ValriVo.Web.Client.ClientEndpoints.MapClientConnectionEndpoints(app);

        // 桌面宿主自身的能力：只有本机界面下才有。
        app.MapGet("/api/desktop/capabilities", () => desktopSessionToken is null
            ? Results.NotFound()
            : Results.Ok(new { desktop = true, loopbackOnly = true, nativeAvaloniaPage = true, localInventory = true }));

        // Razor pages are mapped last; in desktop mode they sit behind the same token guard as the
        // API.
        app.MapRazorPages();

        // Server addresses are known only once the host has started listening, which is why this
        // runs on ApplicationStarted rather than before Run.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (desktopSessionToken is null) return;
            var serverFeature = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            var loopbackAddress = (serverFeature?.Addresses ?? Array.Empty<string>())
                .OrderBy(address => address, StringComparer.Ordinal)
                .FirstOrDefault(address =>
                    Uri.TryCreate(address, UriKind.Absolute, out var uri)
                    && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1");
            // With no matching address, neither the log entry nor the ready line is written.
            if (loopbackAddress is null) return; // 没有回环地址就不交接
            app.Logger.LogInformation(
                "无界CA 本机服务已启动 Version={Version} OS={OS}",
                typeof(Program).Assembly.GetName().Version,
                System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            // 交给桌面宿主：地址和实例号；STDOUT 只写这一行契约。
            Console.Out.WriteLine("VALRIVO_READY " + System.Text.Json.JsonSerializer.Serialize(
                new { baseUrl = loopbackAddress, instanceId = desktopInstanceId, loopbackOnly = true }));
            // Flushing pushes the ready line out at once instead of leaving it in the output
            // buffer for the reading process.
            Console.Out.Flush();
        });
        // Run blocks until the host shuts down; the ApplicationStarted callback above fires from
        // inside it.
        app.Run();
    }
}
