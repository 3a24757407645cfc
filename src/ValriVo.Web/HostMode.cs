/*
 * Says whether the host is desktop; title bar overlays only on macOS desktop.
 */
namespace ValriVo.Web;

public sealed record HostMode(bool IsDesktop)
{
    public bool OverlayTitleBar => IsDesktop && OperatingSystem.IsMacOS();
}
