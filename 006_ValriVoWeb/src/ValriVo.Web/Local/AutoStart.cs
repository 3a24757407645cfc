using Microsoft.Win32;

namespace ValriVo.Web.Local;

/// <summary>
/// 登录系统时启动本程序：Windows 上是当前用户的 Run 注册表项，Linux 上是 XDG 的 autostart 条目，
/// macOS 上是用户的 LaunchAgent。
/// </summary>
public sealed class AutoStart
{
    private const string Name = "WujieCA";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled => OperatingSystem.IsWindows()
        ? Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) is string
        : EntryFile is { } file && File.Exists(file);

    public void Enable()
    {
        var program = Environment.ProcessPath ?? throw new IOException("找不到本程序的位置，没法设置开机启动。");
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(Name, $"\"{program}\"");
            return;
        }

        if (EntryFile is not { } file)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, OperatingSystem.IsMacOS()
            ? $"""
              <?xml version="1.0" encoding="UTF-8"?>
              <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
              <plist version="1.0"><dict>
                <key>Label</key><string>com.wujieca.desktop</string>
                <key>ProgramArguments</key><array><string>{System.Security.SecurityElement.Escape(program)}</string></array>
                <key>RunAtLoad</key><true/>
              </dict></plist>
              """
            : $"""
              [Desktop Entry]
              Type=Application
              Name=无界CA
              Exec="{program}"
              X-GNOME-Autostart-enabled=true
              """);
    }

    public void Disable()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
        else if (EntryFile is { } file)
        {
            File.Delete(file);
        }
    }

    private static string? EntryFile
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(home, "Library", "LaunchAgents", "com.wujieca.desktop.plist");
            }

            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } value ? value : Path.Combine(home, ".config");
            return OperatingSystem.IsLinux() ? Path.Combine(config, "autostart", "wujieca.desktop") : null;
        }
    }
}
