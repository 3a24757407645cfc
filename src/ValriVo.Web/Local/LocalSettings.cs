using System.Text.Json;

namespace ValriVo.Web.Local;

public sealed record LocalSettingsValues(bool PreferDirect = true, bool StartWithSystem = true);

/// <summary>这台电脑自己的设置（偏好直连、开机启动），存在数据目录的 settings.json，重启后还在。</summary>
public sealed class LocalSettings(string dataDirectory, ILogger<LocalSettings> logger)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.Combine(dataDirectory, "settings.json");
    private readonly object _gate = new();
    private LocalSettingsValues? _values;

    public LocalSettingsValues Current
    {
        get
        {
            lock (_gate)
            {
                return _values ??= Load();
            }
        }
    }

    public bool PreferDirect => Current.PreferDirect;

    public bool StartWithSystem => Current.StartWithSystem;

    /// <summary>改掉给出的几项（null 的不动），并存盘。</summary>
    public LocalSettingsValues Update(bool? preferDirect, bool? startWithSystem)
    {
        lock (_gate)
        {
            var current = _values ?? Load();
            var next = new LocalSettingsValues(preferDirect ?? current.PreferDirect, startWithSystem ?? current.StartWithSystem);
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(next, Json));
            File.Move(_path + ".tmp", _path, overwrite: true);
            logger.LogInformation("本机设置已保存：偏好直连={PreferDirect} 开机启动={StartWithSystem}", next.PreferDirect, next.StartWithSystem);
            return _values = next;
        }
    }

    private LocalSettingsValues Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<LocalSettingsValues>(File.ReadAllText(_path), Json) ?? new() : new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("本机设置读不出来，先用默认设置：{Message}", exception.Message);
            return new();
        }
    }
}

/// <summary>读、改本机设置；改了之后让系统的开机启动项跟着设置走。</summary>
public static class LocalSettingsEndpoints
{
    public sealed record LocalSettingsInput(bool? PreferDirect, bool? StartWithSystem);

    public static IEndpointRouteBuilder MapLocalSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/local/settings", (IServiceProvider services) =>
            services.GetService<LocalSettings>() is { } settings ? Results.Ok(View(settings, services)) : Results.NotFound());
        app.MapPut("/api/local/settings", (LocalSettingsInput input, IServiceProvider services) =>
        {
            if (services.GetService<LocalSettings>() is not { } settings)
            {
                return Results.NotFound();
            }

            settings.Update(input.PreferDirect, input.StartWithSystem);
            AlignAutoStart(services);
            return Results.Ok(View(settings, services));
        });
        return app;
    }

    /// <summary>让系统的开机启动项和设置一致；没有本机界面（没注册这两样）时什么也不做。</summary>
    public static void AlignAutoStart(IServiceProvider services)
    {
        if (services.GetService<LocalSettings>() is not { } settings || services.GetService<AutoStart>() is not { } autoStart)
        {
            return;
        }

        try
        {
            if (settings.StartWithSystem)
            {
                autoStart.Enable();
            }
            else
            {
                autoStart.Disable();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            services.GetRequiredService<ILogger<AutoStart>>().LogWarning("开机启动项没有改成功：{Message}", exception.Message);
        }
    }

    private static object View(LocalSettings settings, IServiceProvider services) => new
    {
        preferDirect = settings.PreferDirect,
        startWithSystem = settings.StartWithSystem,
        autoStartEnabled = services.GetService<AutoStart>()?.IsEnabled ?? false,
    };
}
