/*
 * Wraps the sharing tool's command line: listing devices, reading its JSON state, and binding or
 * unbinding a bus ID, each through UsbTool.RunAsync. UsbTool locates a tool under Program Files or
 * on PATH and runs it without a window, with both output streams redirected. A missing program, a
 * failed start or a non-zero exit becomes a UsbipdCommandException whose Code joins the tool
 * prefix with not_installed or failed. Cancellation kills the process tree and rethrows.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ValriVo.Windows.Usb;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <summary>本机 USB 组件（usbipd、usbip）出错：没装、执行失败或输出读不懂。</summary>
public sealed class UsbipdCommandException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Codes look like 'usbipd_not_installed', 'usbip_failed' or 'usbipd_state_unreadable', while
    /// the message is user-facing text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>找到共享组件 usbipd-win 的程序。</summary>
public static class UsbipdExecutable
{
    public static string? Find() => UsbTool.Find(@"usbipd-win\usbipd.exe", "usbipd");
}

/// <summary>共享组件 usbipd-win 的命令行。</summary>
public interface IUsbipdCli
{
    Task<IReadOnlyList<UsbIpdDevice>> ListAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<UsbipdStateDevice>> GetStateAsync(CancellationToken cancellationToken);
    Task BindAsync(string busId, bool force, CancellationToken cancellationToken);
    Task UnbindAsync(string busId, CancellationToken cancellationToken);
}

/// <param name="program">要运行的 usbipd；不给就按 <see cref="UsbipdExecutable.Find"/> 去找。</param>
public sealed class UsbipdCli(string? program = null) : IUsbipdCli
{
    private const string Name = "共享组件";
    private const string NotInstalled = "这台电脑还没有安装共享组件（usbipd-win），请先安装或修复无界CA，再回到这里。";

    public async Task<IReadOnlyList<UsbIpdDevice>> ListAsync(CancellationToken cancellationToken) =>
        UsbIpdDeviceListParser.Parse(await RunAsync(["list"], cancellationToken));

    public async Task<IReadOnlyList<UsbipdStateDevice>> GetStateAsync(CancellationToken cancellationToken)
    {
        var output = await RunAsync(["state"], cancellationToken);
        try
        {
            // Default System.Text.Json options match property names case-sensitively, so the JSON
            // names must be exactly those of the records below. A literal null document yields an
            // empty list.
            var state = JsonSerializer.Deserialize<StateJson>(output);
            // A device counts as bound when its entry carries a persisted GUID; its client IP
            // address becomes the attached marker.
            return (state?.Devices ?? []).Select(device => new UsbipdStateDevice(
                device.BusId, device.InstanceId, device.Description, device.PersistedGuid is not null,
                device.IsForced, device.ClientIPAddress)).ToArray();
        }
        catch (JsonException)
        {
            throw new UsbipdCommandException("usbipd_state_unreadable", "读不懂共享组件报告的设备状态，请把共享组件（usbipd-win）更新到最新版本后再试。");
        }
    }

    public Task BindAsync(string busId, bool force, CancellationToken cancellationToken) =>
        RunAsync(force ? ["bind", "--busid", busId, "--force"] : ["bind", "--busid", busId], cancellationToken);

    public Task UnbindAsync(string busId, CancellationToken cancellationToken) =>
        RunAsync(["unbind", "--busid", busId], cancellationToken);

    private Task<string> RunAsync(string[] arguments, CancellationToken cancellationToken) =>
        UsbTool.RunAsync(program ?? UsbipdExecutable.Find(), arguments, "usbipd", Name, NotInstalled, cancellationToken);

    private sealed record StateJson(List<StateDeviceJson>? Devices);

    private sealed record StateDeviceJson(
        string? BusId, string? ClientIPAddress, string? Description, string InstanceId, bool IsForced, Guid? PersistedGuid);
}

/// <summary>找和运行本机 USB 组件的命令行程序。</summary>
internal static class UsbTool
{
    /// <param name="windowsInstallPath">Windows 上相对 Program Files 的安装位置。</param>
    /// <param name="name">在 PATH 里找的程序名（Windows 上加 .exe）。</param>
    public static string? Find(string windowsInstallPath, string name)
    {
        if (OperatingSystem.IsWindows())
        {
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), windowsInstallPath);
            if (File.Exists(installed)) return installed;
            // The '.exe' suffix is added only for the PATH search; on other systems the bare name
            // is searched.
            name += ".exe";
        }
        // PATH folders are tried in order and the first existing file wins; no match returns null,
        // which RunAsync reports as not installed.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>运行一条命令，返回它的标准输出；没装或失败就抛 <see cref="UsbipdCommandException"/>。</summary>
    public static async Task<string> RunAsync(
        string? program, string[] arguments, string codePrefix, string name, string notInstalled, CancellationToken cancellationToken)
    {
        if (program is null || !File.Exists(program))
        {
            throw new UsbipdCommandException($"{codePrefix}_not_installed", notInstalled);
        }

        var start = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so a host or bus ID is not split or
        // altered by command-line quoting.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            throw new UsbipdCommandException($"{codePrefix}_failed", $"{name}启动不了（{exception.Message}），请修复安装无界CA 后再试。");
        }

        // Both streams are drained concurrently before waiting for exit, so a child that fills one
        // pipe cannot block while the other goes unread.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            await Task.WhenAll(output, error);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited; that is
            // ignored before the cancellation is rethrown.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        if (process.ExitCode != 0)
        {
            // Takes the first non-empty trimmed line of stderr, falling back to stdout, and strips
            // trailing periods so the message's own ending is not doubled. With both streams empty
            // it becomes the exit code text. Example: stderr 'Device not found.' gives 'Device not
            // found'.
            var detail = $"{error.Result}\n{output.Result}".Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault()?.TrimEnd('.', '。') ?? $"退出码 {process.ExitCode}";
            throw new UsbipdCommandException($"{codePrefix}_failed", $"{name}执行“{arguments[0]}”没有成功：{detail}。请确认 USB 还插着，稍后再试。");
        }
        return output.Result;
    }
}
