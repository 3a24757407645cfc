using ValriVo.Infrastructure.WindowsUsb;

namespace ValriVo.Web.Local;

/// <summary>共享组件（usbipd）在这台电脑上看到的 USB，只读。</summary>
public static class LocalUsbEndpoints
{
    public static IEndpointRouteBuilder MapLocalUsbEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/local/usbipd", async (IServiceProvider services, CancellationToken ct) =>
            services.GetService<WindowsUsbIpdReadOnlyProbe>() is { } probe ? Results.Ok(await probe.ReadAsync(ct)) : Results.NotFound());
        return app;
    }
}
