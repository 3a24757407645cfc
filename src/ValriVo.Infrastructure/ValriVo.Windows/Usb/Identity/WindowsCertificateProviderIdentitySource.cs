/*
 * Derives a token identity from the current user's personal certificate store, only after the
 * auto-binding check passes. It reads each certificate's CRYPT_KEY_PROV_INFO through crypt32. It
 * keeps the certificates whose key container opens silently on a removable provider and groups
 * them by container name. When exactly one container remains, it returns the lowest serial number
 * in it as a single candidate. Store read errors give an empty list, and every certificate taken
 * from the store is disposed in the finally block.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValriVo.Windows.Usb.Identity;

/// <summary>
/// 当前用户个人证书库里私钥在证书锁上的证书：私钥所在的 CSP/KSP 报自己是可拔插的硬件，而且不弹窗就能打开那个密钥容器（锁插着）。
/// 只有这只 USB 是唯一像证书锁的设备、并且正好只有一个这样的密钥容器时，才把它的证书序列号算作这只锁的身份。
/// </summary>
public sealed class WindowsCertificateProviderIdentitySource : IWindowsTokenIdentitySource
{
    /// <summary>
    /// CERT_KEY_PROV_INFO_PROP_ID, CRYPT_MACHINE_KEYSET and the removable bit of a provider's
    /// implementation type.
    /// </summary>
    private const uint CertKeyProvInfoPropId = 2;
    private const uint MachineKeySet = 0x20;
    private const int ImplRemovable = 8;

    /// <summary>
    /// Called twice: first with no buffer to learn the size, then with a buffer to fill.
    /// </summary>
    [DllImport("crypt32.dll")]
    private static extern bool CertGetCertificateContextProperty(nint certificate, uint propertyId, nint data, ref uint size);

    public Task<IReadOnlyList<WindowsTokenIdentityCandidate>> DiscoverAsync(
        WindowsUsbInventoryItem usbDevice,
        IReadOnlyList<WindowsUsbInventoryItem> currentInventory,
        CancellationToken cancellationToken)
    {
        // Other platforms get an empty list without touching any store.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>([]);
        }

        if (!WindowsTokenIdentityAutoBinding.CanBindAutomatically(usbDevice, currentInventory))
        {
            WindowsTokenIdentityTrace.Note("  没有去看证书库：这只 USB 不像证书锁，或者同时插着不止一只像证书锁的 USB，对不上是哪一只");
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>([]);
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        X509Certificate2Collection certificates = [];
        try
        {
            store.Open(OpenFlags.ReadOnly);
            certificates = store.Certificates;
            List<(X509Certificate2 Certificate, KeyProvInfo Key)> onToken = [];
            foreach (var certificate in certificates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Both the container and provider names are required to open the key.
                if (ReadKeyProvInfo(certificate) is { Container: not null, Provider: not null } key && IsOnPresentToken(key))
                {
                    onToken.Add((certificate, key));
                }
            }

            // Several certificates sharing one container count once, and container names are
            // compared case-insensitively.
            var containers = onToken.GroupBy(item => item.Key.Container, StringComparer.OrdinalIgnoreCase).ToArray();
            WindowsTokenIdentityTrace.Note($"  个人证书库里私钥在插着的证书锁上的证书 {onToken.Count} 张，分属 {containers.Length} 个密钥容器");
            // Zero containers, or more than one, give no identity, because the key cannot be tied
            // to this one USB device.
            if (containers.Length != 1)
            {
                return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>([]);
            }

            // Ordinal ordering makes the choice repeatable: serials "0A1B" and "1F00" in one
            // container give "0A1B".
            var (chosen, chosenKey) = containers[0].OrderBy(item => item.Certificate.SerialNumber, StringComparer.Ordinal).First();
            WindowsTokenIdentityTrace.Note($"  {chosenKey.Provider}：证书序列号={WindowsTokenIdentityTrace.Mask(chosen.SerialNumber)}");
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>(
                [new("CertificateProviderIdentity", chosen.SerialNumber, chosenKey.Provider, 90, chosenKey.Provider)]);
        }
        catch (CryptographicException exception)
        {
            WindowsTokenIdentityTrace.Note($"  读不了证书库 {exception.Message}");
            return Task.FromResult<IReadOnlyList<WindowsTokenIdentityCandidate>>([]);
        }
        finally
        {
            foreach (var certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    private static KeyProvInfo? ReadKeyProvInfo(X509Certificate2 certificate)
    {
        uint size = 0;
        // Failure or a zero size means the certificate has no key provider information.
        if (!CertGetCertificateContextProperty(certificate.Handle, CertKeyProvInfoPropId, 0, ref size) || size == 0)
        {
            return null;
        }

        // The checked cast throws instead of allocating from a size that overflows int.
        var buffer = Marshal.AllocHGlobal(checked((int)size));
        try
        {
            return CertGetCertificateContextProperty(certificate.Handle, CertKeyProvInfoPropId, buffer, ref size)
                ? Marshal.PtrToStructure<KeyProvInfo>(buffer)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>不弹窗打开密钥：打得开说明锁插着；再问 CSP/KSP 的实现类型里有没有“可拔插”。</summary>
    [SupportedOSPlatform("windows")]
    private static bool IsOnPresentToken(KeyProvInfo key)
    {
        // The machine-key flag decides which key store the container is opened from.
        var machine = (key.Flags & MachineKeySet) != 0;
        try
        {
            // Provider type 0 marks a CNG key storage provider; other values go through the CSP
            // path below.
            if (key.ProviderType == 0)
            {
                using var cng = CngKey.Open(key.Container!, new CngProvider(key.Provider!),
                    CngKeyOpenOptions.Silent | (machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None));
                // The "Impl Type" property is a 4-byte integer, and its removable bit must be set.
                return cng.GetProperty("Impl Type", CngPropertyOptions.None).GetValue() is { Length: >= 4 } impl
                       && (BitConverter.ToInt32(impl) & ImplRemovable) != 0;
            }

            // NoPrompt keeps the CSP from showing a dialog; the key counts only if it is both
            // accessible and removable.
            var container = new CspKeyContainerInfo(new CspParameters((int)key.ProviderType, key.Provider, key.Container)
            {
                KeyNumber = (int)key.KeySpec,
                Flags = CspProviderFlags.NoPrompt | (machine ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags),
            });
            return container.Accessible && container.Removable;
        }
        catch (CryptographicException)
        {
            // Any cryptographic error, for example when the token is not present, counts as not on
            // a token.
            return false;
        }
    }

    /// <summary>CRYPT_KEY_PROV_INFO：证书私钥在哪个 CSP/KSP 的哪个容器里。</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct KeyProvInfo
    {
        /// <summary>
        /// Field order and Unicode string marshalling follow the native CRYPT_KEY_PROV_INFO layout,
        /// so PtrToStructure can read it directly.
        /// </summary>
        public string? Container;
        public string? Provider;
        public uint ProviderType;
        public uint Flags;
        public uint ParameterCount;
        public nint Parameters;
        public uint KeySpec;
    }
}
