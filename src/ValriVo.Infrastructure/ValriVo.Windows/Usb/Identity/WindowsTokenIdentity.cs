/*
 * Declares the contracts and settings for reading a token's identity from a USB device. Each
 * source returns candidates for one device, given the current inventory. A provider gathers
 * candidates from all sources. A discovery component lists PKCS#11 and SKF modules installed on
 * the machine. The option classes let a device model, matched by Vid and Pid, be tied by hand to a
 * module path, alongside a switch for automatic discovery.
 */
namespace ValriVo.Windows.Usb.Identity;

/// <summary>一种读取证书锁身份的办法（读卡器序列号、PKCS#11、SKF、证书）。</summary>
public interface IWindowsTokenIdentitySource
{
    /// <summary>
    /// The whole current inventory travels with the device;
    /// WindowsTokenIdentityAutoBinding.CanBindAutomatically takes exactly this pair to decide
    /// whether a result may be attributed to that device.
    /// </summary>
    Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
        WindowsUsbInventoryItem usbDevice,
        IReadOnlyList<WindowsUsbInventoryItem> currentInventory,
        CancellationToken cancellationToken);
}

/// <summary>把所有读取办法的结果汇总起来。</summary>
public interface IWindowsTokenIdentityProvider
{
    Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
        WindowsUsbInventoryItem usbDevice,
        IReadOnlyList<WindowsUsbInventoryItem> currentInventory,
        CancellationToken cancellationToken);
}

/// <param name="Provider">给出这个值的读卡器或厂商模块。</param>
public sealed record WindowsTokenIdentityCandidate(
    string Source,
    string IdentityValue,
    string? BindingEvidence,
    int Confidence,
    string? Provider);

public sealed class WindowsTokenIdentityOptions
{
    public IReadOnlyList<Pkcs11ModuleBindingOptions> Pkcs11Modules { get; init; } = [];
    public IReadOnlyList<SkfModuleBindingOptions> SkfModules { get; init; } = [];
    /// <summary>
    /// Defaults to a new instance whose Enabled is true, so automatic discovery is on unless
    /// configured off.
    /// </summary>
    public WindowsTokenAutoDiscoveryOptions AutoDiscovery { get; init; } = new();
}

/// <summary>自动去问本机装好的厂商程序。</summary>
public sealed class WindowsTokenAutoDiscoveryOptions
{
    public bool Enabled { get; init; } = true;
}

/// <summary>手工指定：这个型号（可再限定到某个设备实例）用哪个 PKCS#11 模块读。</summary>
public sealed class Pkcs11ModuleBindingOptions
{
    public string Vid { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string? InstanceIdContains { get; init; }
    public string ModulePath { get; init; } = string.Empty;
}

/// <summary>手工指定：这个型号（可再限定到某个设备实例）用哪个 SKF 模块读。</summary>
public sealed class SkfModuleBindingOptions
{
    public string Vid { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string? InstanceIdContains { get; init; }
    public string ModulePath { get; init; } = string.Empty;
}

public enum WindowsTokenMiddlewareKind { Pkcs11, Skf }

/// <param name="DiscoveryEvidence">是怎么找到它的，例如登记它的注册表位置。</param>
public sealed record WindowsTokenMiddlewareModule(WindowsTokenMiddlewareKind Kind, string ModulePath, string DiscoveryEvidence);

/// <summary>找出本机装好的证书锁厂商程序（PKCS#11、SKF 模块）。</summary>
public interface IWindowsTokenMiddlewareDiscovery
{
    IEnumerable<WindowsTokenMiddlewareModule> Discover(CancellationToken cancellationToken);
}
