using WixToolset.BootstrapperApplicationApi;

namespace ValriVo.Installer.UI;

/// <summary>
/// Managed process entry point.
/// </summary>
internal static class Program
{
    private static int Main()
    {
        ManagedBootstrapperApplication.Run(new ValriVoBootstrapperApplication());
        // The exit code is always zero once Run returns.
        return 0;
    }
}
