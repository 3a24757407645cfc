/*
 * Runs the usbip client tool to attach a remote USB device by host, TCP port and bus ID, to list
 * what is attached, and to detach by local port. Each call goes through UsbTool.RunAsync. The
 * program is resolved on every call, from the constructor argument or else from Find. A
 * line-by-line parser turns the list output into records.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValriVo.Infrastructure.WindowsUsb;

/// <summary>接入组件 usbip-win2 在这台电脑上接着的一只远程 USB。</summary>
/// <param name="LocalPort">虚拟 USB 控制器上的口号，<c>usbip detach -p</c> 用它。</param>
public sealed record UsbipAttachedPort(int LocalPort, string RemoteHost, int RemotePort, string RemoteBusId);

/// <summary>接入组件 usbip-win2 的命令行：把远程 USB 接到这台电脑上。</summary>
public interface IUsbipClientCli
{
    bool Installed { get; }
    Task AttachAsync(string host, int port, string busId, CancellationToken cancellationToken);
    Task<IReadOnlyList<UsbipAttachedPort>> ListAsync(CancellationToken cancellationToken);
    Task DetachAsync(int port, CancellationToken cancellationToken);
}

/// <param name="program">要运行的 usbip；不给就按 <see cref="Find"/> 去找。</param>
public sealed partial class UsbipClientCli(string? program = null) : IUsbipClientCli
{
    private const string Name = "连接组件";
    private const string NotInstalled = "这台电脑还没有安装连接组件（usbip-win2），请先安装或修复无界CA，再接入远程 USB。";

    public static string? Find() => UsbTool.Find(@"USBip\usbip.exe", "usbip");

    /// <summary>
    /// True only when a program path is known and that file exists; the tool is not run.
    /// </summary>
    public bool Installed => (program ?? Find()) is { } path && File.Exists(path);

    public Task AttachAsync(string host, int port, string busId, CancellationToken cancellationToken) =>
        RunAsync(["--tcp-port", port.ToString(CultureInfo.InvariantCulture), "attach", "--remote", host, "--bus-id", busId], cancellationToken);

    public async Task<IReadOnlyList<UsbipAttachedPort>> ListAsync(CancellationToken cancellationToken) =>
        ParsePorts(await RunAsync(["port"], cancellationToken));

    public Task DetachAsync(int port, CancellationToken cancellationToken) =>
        RunAsync(["detach", "--port", port.ToString(CultureInfo.InvariantCulture)], cancellationToken);

    /// <summary>
    /// 读 <c>usbip port</c> 的输出：每只设备以 <c>Port 01: device in use at …</c> 开头，
    /// 其下有一行 <c>-&gt; usbip://host:3240/1-1</c>。
    /// </summary>
    private static IReadOnlyList<UsbipAttachedPort> ParsePorts(string output)
    {
        var ports = new List<UsbipAttachedPort>();
        // localPort carries a 'Port NN:' header forward until its '->' line is seen, then is
        // cleared, so one header yields at most one record. A later header with no remote line in
        // between replaces it.
        int? localPort = null;
        foreach (var line in output.Split('\n'))
        {
            if (PortLine().Match(line) is { Success: true } port)
            {
                localPort = int.Parse(port.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            else if (localPort is { } current && RemoteLine().Match(line) is { Success: true } remote)
            {
                ports.Add(new UsbipAttachedPort(current, remote.Groups["host"].Value.Trim('[', ']'),
                    int.Parse(remote.Groups["port"].Value, CultureInfo.InvariantCulture), remote.Groups["busid"].Value));
                localPort = null;
            }
        }
        return ports;
    }

    private Task<string> RunAsync(string[] arguments, CancellationToken cancellationToken) =>
        UsbTool.RunAsync(program ?? Find(), arguments, "usbip", Name, NotInstalled, cancellationToken);

    [GeneratedRegex(@"^\s*Port\s+(\d+):", RegexOptions.CultureInvariant)]
    private static partial Regex PortLine();

    /// <summary>
    /// '\S+' stops the bus ID before a trailing carriage return left over from splitting on '\n'
    /// alone.
    /// </summary>
    [GeneratedRegex(@"->\s*usbip://(?<host>.+):(?<port>\d+)/(?<busid>\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex RemoteLine();
}
