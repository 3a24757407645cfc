using Microsoft.Win32;

namespace ValriVo.Web.Local;

/// <summary>
/// 登录 Windows 时启动桌面程序：当前用户的 Run 注册表项指向安装好的 WujieCA.exe（安装程序装到的那个位置）。
/// 别的系统上没有桌面程序可启动，这里什么也不做。
/// </summary>
public sealed class AutoStart
{
    private const string Name = "WujieCA";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
    }

    public void Enable()
    {
        if (OperatingSystem.IsWindows())
        {
            var program = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WujieCA", "WujieCA.exe");
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(Name, $"\"{program}\"");
        }
    }

    public void Disable()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
