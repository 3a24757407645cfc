/*
 * Maps two local-only POST endpoints: one builds a diagnostics zip, and the other records page
 * script errors through the logging pipeline. Both return 404 when no DiagnosticLog is registered,
 * so they only work where the file logger exists. Export first builds a text status report in
 * DescribeAsync, with each section isolated by SectionAsync. Save then writes that report, the
 * current log files and the newest capture files into a timestamped zip, and Reveal asks Explorer
 * to select it. Only IO and access failures become a 500 with an export_failed code; cancellation
 * and other exceptions propagate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValriVo.Application.Devices;
using ValriVo.Contracts;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web.Local;
using ValriVo.Web.Remote;

namespace ValriVo.Web.Diagnostics;

/// <summary>
/// 日志导出，以及页面脚本的报错收集。
///
/// 这些端点只给本机的本地页面用，服务端上线之后也不暴露，所以不进
/// ValriVo.Contracts。
/// </summary>
public static class DiagnosticEndpoints
{
    /// <summary>
    /// Client messages are cut to this many characters, and Clip appends an ellipsis, so a logged
    /// message is at most 2001 characters long.
    /// </summary>
    private const int MaxClientMessage = 2000;
    // 不一次打进有成百抓包的工具目录。
    private const int MaxCaptureFiles = 20;

    /// <summary>
    /// Drops any '+metadata' suffix from the informational version, e.g. '1.4.2+abc123' becomes
    /// '1.4.2', and falls back to 0.0.0 when the attribute is absent.
    /// </summary>
    private static readonly string Version =
        typeof(DiagnosticEndpoints).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static void MapDiagnosticEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/local/diagnostics/export", async (
            IServiceProvider services,
            ILoggerFactory loggers,
            CancellationToken cancellationToken) =>
        {
            // DiagnosticLog is optional in the container; without it there are no log files to
            // package, so the endpoint answers 404.
            var log = services.GetService<DiagnosticLog>();
            if (log is null)
            {
                return Results.NotFound();
            }

            var logger = loggers.CreateLogger("Diagnostics");
            try
            {
                // Written at Warning, which DiagnosticLog flushes at once, so this marker is on
                // disk before the zip is assembled.
                logger.LogWarning("开始导出诊断日志：程序版本={Version}", Version);

                var summary = await DescribeAsync(services, cancellationToken);
                // The desktop is preferred. When that special folder is empty or does not exist,
                // the zip goes to an 'exports' folder next to the logs folder, inside the data
                // directory. The desktop flag is returned so the page can say where the file went.
                var preferred = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var onDesktop = !string.IsNullOrEmpty(preferred) && Directory.Exists(preferred);
                var folder = onDesktop
                    ? preferred
                    : Path.Combine(Path.GetDirectoryName(log.Directory)!, "exports");
                var zip = Save(log, summary, services.GetRequiredService<TimeProvider>(), folder);

                logger.LogInformation("已导出诊断日志 {Path}", zip);
                // Reveal runs only after the zip is written and swallows its own launch failures,
                // so a problem opening Explorer never turns a successful export into an error
                // response.
                Reveal(zip);

                return Results.Ok(new
                {
                    file = Path.GetFileName(zip),
                    folder = Path.GetDirectoryName(zip),
                    desktop = onDesktop,
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogError(exception, "导出诊断日志失败");
                return Results.Json(
                    new { code = "export_failed", message = "日志没有导出成功，请稍后再试。" },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // 页面脚本自己的报错，截短之后记进日志。
        app.MapPost("/api/local/diagnostics/client-log", (ClientLogEntry entry, IServiceProvider services, ILoggerFactory loggers) =>
        {
            // Same gate as the export endpoint: with no file logger there is nowhere to record the
            // error.
            if (services.GetService<DiagnosticLog>() is null)
            {
                return Results.NotFound();
            }

            // A null or whitespace-only message is accepted with 204 and nothing is logged, rather
            // than writing an empty entry.
            var message = entry.Message?.Trim() ?? string.Empty;
            if (message.Length == 0)
            {
                return Results.NoContent();
            }

            // Logged under the 'Page' category at Warning, so each page error is flushed to disk
            // immediately. The source is cut to 200 characters.
            loggers.CreateLogger("Page").LogWarning(
                "页面出错 Source={Source} Message={Message}",
                Clip(entry.Source, 200),
                Clip(message, MaxClientMessage));

            return Results.NoContent();
        });
    }

    /// <summary>
    /// 把日志和当前状态打成一个 zip。
    /// </summary>
    public static string Save(DiagnosticLog log, string summary, TimeProvider time, string folder)
    {
        // The name carries local time to the second. A second export within the same second hits
        // an existing file, and ZipArchiveMode.Create then fails with an IOException, which the
        // endpoint reports as export_failed.
        var name = "无界CA诊断日志-" + time.GetLocalNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".zip";

        // CreateDirectory does nothing when the folder exists, and creates the exports fallback
        // folder on first use.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);

        using var package = ZipFile.Open(path, ZipArchiveMode.Create);

        // Written with a UTF-8 byte order mark so text editors detect the encoding. The writer is
        // closed before any log entry is created, because an archive in Create mode allows only
        // one open entry stream at a time.
        using (var writer = new StreamWriter(package.CreateEntry("当前状态.txt").Open(), new UTF8Encoding(true)))
        {
            writer.Write(summary);
        }

        // Files() flushes the live writer first, so the copy includes lines that were buffered up
        // to this call.
        foreach (var file in log.Files())
        {
            // ReadWrite：当前这份本程序自己还在写。
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var destination = package.CreateEntry("logs/" + Path.GetFileName(file), CompressionLevel.Optimal).Open();
            source.CopyTo(destination);
        }

        // 不限制数量的话，抓包能把零点几兆的 zip 顶到上百兆，只取最新的那几份。
        var captures = Path.Combine(Path.GetDirectoryName(log.Directory)!, "captures");
        if (Directory.Exists(captures))
        {
            // Ordinal name order, then TakeLast: from 50 matching captures, only the 20 names that
            // sort last are packed.
            foreach (var file in Directory.GetFiles(captures, "usb-*.txt")
                         .OrderBy(static item => item, StringComparer.Ordinal)
                         .TakeLast(MaxCaptureFiles))
            {
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var destination = package.CreateEntry("captures/" + Path.GetFileName(file), CompressionLevel.Optimal).Open();
                source.CopyTo(destination);
            }
        }

        // Returns the full path; the endpoint splits it into file name and folder for the page.
        return path;
    }

    /// <summary>
    /// 把本程序此刻认为的状态写成一段可以直接贴给人看的文字。
    ///
    /// 每一段单独 try：有一段坏了不能把它后面的也带走 —— 这偏偏是
    /// 坏掉的时候最需要的那几段。
    /// </summary>
    private static async Task<string> DescribeAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // The header lines below are outside SectionAsync, so an exception here, such as a missing
        // required service, aborts the whole export instead of being written into the report.
        var text = new StringBuilder();
        var remote = services.GetRequiredService<RemoteAccountService>();
        var options = services.GetRequiredService<RemoteServiceOptions>();

        text.AppendLine("无界CA 诊断信息");
        text.AppendLine($"导出时间：{services.GetRequiredService<TimeProvider>().GetLocalNow():yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"程序版本：{Version}");
        text.AppendLine($"系统：{RuntimeInformation.OSDescription}（{RuntimeInformation.OSArchitecture}）");
        text.AppendLine($"服务地址：{options.ServerBaseUrl}");
        // Login state is judged only by whether RemoteAccountService currently holds a
        // DeviceAccount.
        text.AppendLine($"是否已登录：{(remote.DeviceAccount is null ? "否" : "是")}");
        text.AppendLine($"共享组件：{FileVersion(UsbipdExecutable.Find())}");
        text.AppendLine($"接入组件：{FileVersion(UsbipClientCli.Find())}");

        await SectionAsync(text, "本机检测", async () =>
        {
            var usbipd = services.GetService<IUsbipdCli>();
            if (usbipd is null)
            {
                return "这台电脑没有本机 USB 组件。";
            }

            // The check receives the login state, so its results can differ for a signed-in
            // device.
            var status = await LocalComponentEndpoints.CheckAsync(usbipd, services.GetService<IUsbipClientCli>(), remote.DeviceAccount is not null, cancellationToken);
            return Lines(status.Select(item => $"{item.Name}：{(item.Ready ? "正常" : "需要处理")}，{item.Message}"));
        });

        await SectionAsync(text, "共享组件看到的 USB", async () =>
        {
            var usbipd = services.GetService<IUsbipdCli>();
            if (usbipd is null)
            {
                return "这台电脑没有本机 USB 组件。";
            }

            var state = await usbipd.GetStateAsync(cancellationToken);
            return Lines(state.Select(item => $"位置={item.BusId ?? "(没插着)"} 名称={item.Description} 已设共享={item.IsBound} 强制={item.IsForced} 使用方={item.ClientAddress ?? "无"} 标识={item.InstanceId}"));
        });

        await SectionAsync(text, "USB 身份读取", async () =>
        {
            var identities = services.GetService<HostUsbIdentityResolver>();
            // Both the resolver and IUsbipdCli are needed; IUsbipdCli is only looked up when the
            // resolver exists.
            var usbipd = identities is null ? null : services.GetService<IUsbipdCli>();
            if (identities is null || usbipd is null)
            {
                return "这台电脑没有本机 USB 组件。";
            }

            var devices = HostUsbInventoryBuilder.Build(
                await usbipd.ListAsync(cancellationToken),
                services.GetRequiredService<IWindowsPnpProvider>().ListPresentUsbDevices());
            var control = services.GetRequiredService<IUsbDeviceControl>();
            // Maps each device's stable identity to whether its driver is currently in the
            // SharedByRemote state, keyed case-insensitively. A duplicate identity makes
            // ToDictionary throw, and SectionAsync then records this section as not retrieved.
            var driverFlags = devices.ToDictionary(
                static item => item.StableIdentity,
                item => control.GetDriverState(item.StableIdentity) == UsbDriverState.SharedByRemote,
                StringComparer.OrdinalIgnoreCase);

            return Lines(await identities.DescribeAsync(devices, driverFlags, cancellationToken));
        });

        await SectionAsync(text, "页面上显示的本机 USB", async () =>
        {
            var snapshot = await services.GetRequiredService<ILocalUsbInventory>().GetSnapshotAsync(cancellationToken);
            return $"状态={snapshot.Status} {snapshot.Message}{Environment.NewLine}" + Lines(snapshot.Devices
                .Select(item => $"{item.Name} 位置={item.ConnectionPath} 扩展坞={item.IsHub} 编号={item.Id}"));
        });

        await SectionAsync(text, "服务端记录的共享", async () =>
        {
            var account = remote.DeviceAccount;
            if (account is null)
            {
                return "没有登录。";
            }

            // Asks the server for its share list using the device account. Any exception from the
            // request shows up only in this section's text.
            var shares = await remote.SendAsync<List<ShareDto>>(account, HttpMethod.Get, "api/shares", null, cancellationToken);
            return Lines(shares.Select(item =>
                $"{item.DisplayName} 共享码={item.ShareCode} 设备名={item.Product} {item.Vid}:{item.Pid} 序列号={item.SerialNumberMasked} " +
                $"在线={item.IsOnline} 已开放={item.ShareEnabled} 待起名={item.RequiresName} 有密码={item.HasPassword} " +
                $"使用中={(item.ActiveSessionId is null ? "否" : "是")} 最后上报={item.LastSeenAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}"));
        });

        return text.ToString();
    }

    private static async Task SectionAsync(StringBuilder text, string title, Func<Task<string>> read)
    {
        // The heading is written before reading, so a failed section still shows its title
        // followed by the error line.
        text.AppendLine().AppendLine($"== {title} ==");
        try
        {
            text.AppendLine(await read());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so an aborted request stops the export rather than being
            // recorded as a section failure.
            throw;
        }
        catch (Exception exception)
        {
            // Records only the exception type and message, without the stack trace, so the report
            // stays readable.
            text.AppendLine($"没有取到：{exception.GetType().Name} {exception.Message}");
        }
    }

    private static string Lines(IEnumerable<string> items)
    {
        var array = items.ToArray();
        // An empty sequence prints a placeholder, so a section with no items is never blank.
        return array.Length == 0 ? "（没有）" : string.Join(Environment.NewLine, array);
    }

    private static string FileVersion(string? path)
    {
        if (path is null)
        {
            return "没有安装";
        }

        try
        {
            // A file with no version resource gives a null FileVersion, which concatenates as
            // empty and leaves just the bracketed path.
            return FileVersionInfo.GetVersionInfo(path).FileVersion + "（" + path + "）";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "读不到版本（" + path + "）";
        }
    }

    /// <summary>
    /// 在文件资源管理器里打开它在的文件夹，并选中它。
    /// </summary>
    private static void Reveal(string path)
    {
        // Explorer exists only on Windows; on other systems the export still succeeds, just
        // without revealing the file.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
            };
            // The '/select,' prefix and the path form a single argument, so Explorer opens the
            // containing folder with the file highlighted.
            startInfo.ArgumentList.Add("/select," + path);
            // The process handle is disposed at once; nothing waits for Explorer to start or exit.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Win32Exception：explorer.exe 起不来；IOException：路径里有它
            // 不接受的字符。都不是导出失败。
        }
    }

    private static string Clip(string? text, int max)
    {
        var value = (text ?? string.Empty).Trim();
        // Trimming happens before measuring. With max 200, a 250-character source becomes its
        // first 200 characters plus '…'.
        return value.Length <= max ? value : value[..max] + "…";
    }
}
