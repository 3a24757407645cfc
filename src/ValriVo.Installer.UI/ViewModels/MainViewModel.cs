/*
 * Runs the screens of a WiX bootstrapper installer. The constructor picks the first view from the
 * launch command, and the host passes engine callbacks to the On* methods. Detection can block the
 * run, start an automatic uninstall or repair, or only note an existing install. BeginOperation
 * shows progress and calls Plan, OnPlanComplete calls Apply with a window handle, and
 * OnApplyComplete shows the result. In headless or automatic modes, completion and failures shut
 * down the dispatcher and leave the outcome in FinalExitCode, while OperationRunning enables or
 * disables the commands.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ValriVo.Installer.UI.Views;
using WixToolset.BootstrapperApplicationApi;

namespace ValriVo.Installer.UI.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly IEngine _engine;
    private readonly IBootstrapperCommand _command;
    /// <summary>
    /// True for an uninstall launched with a bundle relation. The confirmation screen is skipped,
    /// and uninstall starts as soon as detection succeeds.
    /// </summary>
    private readonly bool _autoUninstall;
    /// <summary>
    /// Set for both Repair and Modify launches, which OnDetectComplete later runs as a Repair.
    /// </summary>
    private readonly bool _autoRepair;
    private object? _currentView;
    private int _progressValue;
    private string _errorMessage = null!;
    private bool _licenseAccepted;
    private bool _operationRunning;
    /// <summary>
    /// Set only by OnDetectComplete from WixBundleInstalled. It turns the install button into a
    /// repair and switches titles and hints to the repair wording.
    /// </summary>
    private bool _isInstalled;
    private string _progressDetailText = "正在准备…";
    private string _currentFileText = string.Empty;
    private bool _createDesktopShortcut = true;
    private bool _createStartMenuShortcut = true;
    private bool _launchAfterInstall = true;

    public MainViewModel(IEngine engine, IBootstrapperCommand command)
    {
        _engine = engine; _command = command;
        InstallCommand = new RelayCommand(Install, () => CanInstall);
        UninstallCommand = new RelayCommand(Uninstall, () => !OperationRunning);
        CancelCommand = new RelayCommand(Cancel, () => CanClose);
        CloseCommand = new RelayCommand(Close, () => CanClose);
        ShowLicenseCommand = new RelayCommand(ShowLicense, () => !OperationRunning);
        OpenLogCommand = new RelayCommand(OpenLog);
        // A missing command counts as an install, because the null-conditional comparison is
        // false.
        IsUninstalling = command?.Action == LaunchAction.Uninstall;
        _autoUninstall = IsUninstalling && command?.Relation != RelationType.None;
        _autoRepair = command?.Action is LaunchAction.Repair or LaunchAction.Modify;
        // An uninstall without a relation asks for confirmation, and a plain install shows the
        // welcome screen. Every other case goes straight to progress, because detection starts the
        // work. For example, a Modify launch sets _autoRepair and shows ProgressView.
        CurrentView = IsUninstalling && !_autoUninstall ? new UninstallConfirmView { DataContext = this } : (!_autoUninstall && !_autoRepair) ? new WelcomeView { DataContext = this } : new ProgressView { DataContext = this };
    }
    public int FinalExitCode { get; private set; }
    public bool IsUninstalling { get; }
    /// <summary>
    /// A later install over an existing one also counts as repairing, once detection has set
    /// _isInstalled.
    /// </summary>
    public bool IsRepairing => !IsUninstalling && (_autoRepair || _isInstalled);
    public bool IsInstalling => !IsUninstalling;
    public bool IsHeadless { get; private set; }
    public string VersionLabel => "v " + (_engine.GetVariableString("WixBundleVersion") ?? "0.0.0");
    public string InstallLocation => "C:\\Program Files\\WujieCA";
    public string SystemRequirementMessage => Environment.Is64BitOperatingSystem && Environment.OSVersion.Version.Build >= 18362 ? "Windows 环境检查通过" : "需要 Windows 10 1903 或更高版本的 64 位系统";
    public bool SystemRequirementPassed => Environment.Is64BitOperatingSystem && Environment.OSVersion.Version.Build >= 18362;
    public object? CurrentView { get => _currentView; private set { _currentView = value; Notify(nameof(CurrentView)); } }
    public bool CreateDesktopShortcut { get => _createDesktopShortcut; set { _createDesktopShortcut = value; Notify(nameof(CreateDesktopShortcut)); } }
    public bool CreateStartMenuShortcut { get => _createStartMenuShortcut; set { _createStartMenuShortcut = value; Notify(nameof(CreateStartMenuShortcut)); } }
    /// <summary>
    /// CanInstall depends on this flag, so bound state and command availability are refreshed here
    /// as well.
    /// </summary>
    public bool LicenseAccepted { get => _licenseAccepted; set { _licenseAccepted = value; Notify(nameof(LicenseAccepted)); Notify(nameof(CanInstall)); CommandManager.InvalidateRequerySuggested(); } }
    public bool CanInstall => LicenseAccepted && SystemRequirementPassed && !OperationRunning;
    public string PrimaryActionText => _isInstalled ? "修复安装" : "立即安装";
    public bool CanClose => !OperationRunning;
    /// <summary>
    /// CanInstall, CanClose and every command predicate read this flag, so all of them are
    /// re-notified and requeried together.
    /// </summary>
    public bool OperationRunning { get => _operationRunning; private set { _operationRunning = value; Notify(nameof(OperationRunning)); Notify(nameof(CanInstall)); Notify(nameof(CanClose)); CommandManager.InvalidateRequerySuggested(); } }
    public int ProgressValue { get => _progressValue; private set { _progressValue = value; Notify(nameof(ProgressValue)); } }
    public string ProgressDetailText { get => _progressDetailText; private set { _progressDetailText = value; Notify(nameof(ProgressDetailText)); } }
    public string CurrentFileText { get => _currentFileText; private set { _currentFileText = value; Notify(nameof(CurrentFileText)); } }
    public string ErrorMessage { get => _errorMessage; private set { _errorMessage = value; Notify(nameof(ErrorMessage)); } }
    public bool LaunchAfterInstall { get => _launchAfterInstall; set { _launchAfterInstall = value; Notify(nameof(LaunchAfterInstall)); } }
    public string ProgressTitle => IsUninstalling ? "正在卸载无界CA" : IsRepairing ? "正在修复无界CA" : "正在安装无界CA";
    public string SuccessTitle => IsUninstalling ? "卸载完成" : IsRepairing ? "修复完成" : "安装完成";
    public string SuccessHint => IsUninstalling ? "无界CA 已从这台电脑移除。登录信息和设备记录仍然保留，以后重新安装可以继续使用。" : IsRepairing ? "无界CA 已修复，可以继续使用原来的账号和设备。" : "无界CA 已安装。打开后用手机号登录就能共享或连接 USB。如果系统提示重启，请先重启电脑。";
    public ICommand InstallCommand { get; } public ICommand UninstallCommand { get; } public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; } public ICommand ShowLicenseCommand { get; } public ICommand OpenLogCommand { get; }
    /// <summary>
    /// Only has an effect if called before detection completes, since OnDetectComplete reads it to
    /// choose between auto-start and UI.
    /// </summary>
    public void RunHeadless() => IsHeadless = true;
    public bool RequestWindowClose() => CanClose;
    private void Install()
    {
        // The shortcut choices are written to engine variables before Plan, so planning and
        // packages see the user's selections.
        _engine.SetVariableNumeric("CreateDesktopShortcut", CreateDesktopShortcut ? 1 : 0);
        _engine.SetVariableNumeric("CreateStartMenuShortcut", CreateStartMenuShortcut ? 1 : 0);
        BeginOperation(_isInstalled ? "正在准备修复…" : "正在准备安装…", _isInstalled ? LaunchAction.Repair : LaunchAction.Install);
    }
    private void Uninstall() => BeginOperation("正在准备卸载…", LaunchAction.Uninstall);
    /// <summary>
    /// The running flag is set first so commands turn off at once. Plan returns asynchronously and
    /// continues in OnPlanComplete.
    /// </summary>
    private void BeginOperation(string message, LaunchAction action) { OperationRunning = true; ProgressDetailText = message; CurrentView = new ProgressView { DataContext = this }; _engine.Plan(action); }
    private void Cancel() { if (CanClose) Application.Current?.MainWindow?.Close(); }
    private void Close()
    {
        if (!IsUninstalling && LaunchAfterInstall)
        {
            // ProgramW6432 gives the 64-bit Program Files folder even to a 32-bit process. The
            // special-folder lookup is used when it is absent.
            var path = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WujieCA", "WujieCA.exe");
            // A launch failure is ignored so the window still closes.
            if (File.Exists(path)) try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
        Application.Current?.MainWindow?.Close();
    }
    private void ShowLicense() { var dialog = new LicenseDialog { Owner = Application.Current?.MainWindow }; dialog.ShowDialog(); if (dialog.Accepted) LicenseAccepted = true; }
    private void OpenLog() { try { var path = _engine.GetVariableString("WixBundleLog"); if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }
    /// <summary>
    /// The checks run in order: detection failure, system requirement, conflicting USB component,
    /// automatic start, and finally recording an existing install. Each blocking check sets
    /// FinalExitCode and returns.
    /// </summary>
    public void OnDetectComplete(DetectCompleteEventArgs e)
    {
        if (e.Status < 0)
        {
            FinalExitCode = e.Status;
            // A negative status is a failed HRESULT, which the message formats as eight hex
            // digits.
            if (IsHeadless || _autoUninstall || _autoRepair) Dispatcher.CurrentDispatcher.InvokeShutdown();
            else Fail($"无法检测现有安装状态，错误码 0x{e.Status:X8}");
            return;
        }
        if (!IsUninstalling && !SystemRequirementPassed)
        {
            FinalExitCode = 1603;
            if (IsHeadless) Dispatcher.CurrentDispatcher.InvokeShutdown();
            else Fail("无界CA 需要 Windows 10 1903 或更高版本的 64 位系统。");
            return;
        }
        // The component check is skipped when uninstalling, so removal works even with an
        // incompatible version present.
        if (!IsUninstalling && TryGetUnsupportedUsbIpWin2Version(out var unsupportedUsbIpWin2Version))
        {
            FinalExitCode = 1603;
            var message = $"这台电脑已经装有不兼容的 USB 连接组件（版本 {unsupportedUsbIpWin2Version}）。请先在「设置 > 应用」里卸载 USBip，再重新运行无界CA 安装程序。";
            if (IsHeadless) Dispatcher.CurrentDispatcher.InvokeShutdown();
            else Fail(message);
            return;
        }
        if (IsHeadless || _autoUninstall || _autoRepair)
        {
            // _autoRepair forces Repair, so a Modify launch runs as Repair. Otherwise the
            // command's own action is used, and only Uninstall gets the uninstall message.
            var action = _autoRepair ? LaunchAction.Repair : _command.Action;
            BeginOperation(action == LaunchAction.Uninstall ? "正在准备卸载…" : "正在准备修复…", action);
            return;
        }
        if (IsUninstalling) return;
        long installed = 0;
        // If reading the variable fails, installed stays 0 and the bundle is treated as not
        // installed.
        try { installed = _engine.GetVariableNumeric("WixBundleInstalled"); } catch { }
        if (installed != 0) { _isInstalled = true; Notify(nameof(PrimaryActionText)); }
    }
    public void OnPlanComplete(PlanCompleteEventArgs e)
    {
        if (e.Status < 0)
        {
            FinalExitCode = e.Status;
            OperationRunning = false;
            if (IsHeadless || _autoUninstall || _autoRepair) Dispatcher.CurrentDispatcher.InvokeShutdown();
            else Fail($"无法准备安装，错误码 0x{e.Status:X8}");
            return;
        }
        var window = Application.Current?.MainWindow;
        // Apply needs a window handle. If there is no main window, or its handle does not exist
        // yet (zero), a hidden zero-size window is created and EnsureHandle forces a handle.
        var hwnd = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) hwnd = new WindowInteropHelper(new Window { ShowInTaskbar = false, Width = 0, Height = 0 }).EnsureHandle();
        ProgressDetailText = "正在请求系统权限…"; _engine.Apply(hwnd);
    }
    public void OnExecuteProgress(ExecuteProgressEventArgs e)
    {
        ProgressValue = e.OverallPercentage;
        ProgressDetailText = IsUninstalling ? $"正在卸载，已完成 {e.OverallPercentage}%" : IsRepairing ? $"正在修复，已完成 {e.OverallPercentage}%" : $"正在安装，已完成 {e.OverallPercentage}%";
    }
    public void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs e)
    {
        // Empty messages and any containing "Wix" in any case are dropped, so the line keeps the
        // last message that passed.
        if (string.IsNullOrWhiteSpace(e.Message) || e.Message.IndexOf("Wix", StringComparison.OrdinalIgnoreCase) >= 0) return;
        // A 120-character message becomes its first 90 characters plus an ellipsis, 91 characters
        // in all.
        CurrentFileText = e.Message.Length > 90 ? e.Message.Substring(0, 90) + "…" : e.Message;
    }
    public void OnApplyComplete(ApplyCompleteEventArgs e)
    {
        // The exit code is recorded before any branch, so automatic and headless runs pass the
        // apply status to the caller.
        FinalExitCode = e.Status; OperationRunning = false;
        if (IsHeadless || _autoUninstall || _autoRepair) Dispatcher.CurrentDispatcher.InvokeShutdown();
        else if (e.Status >= 0) CurrentView = new SuccessView { DataContext = this };
        else Fail($"操作未完成，错误码 0x{e.Status:X8}");
    }
    public void OnError(WixToolset.BootstrapperApplicationApi.ErrorEventArgs e)
    {
        FinalExitCode = e.ErrorCode;
        if (IsHeadless || _autoUninstall || _autoRepair) Dispatcher.CurrentDispatcher.InvokeShutdown();
        else Fail(string.IsNullOrWhiteSpace(e.ErrorMessage) ? "安装程序遇到未知错误。" : e.ErrorMessage);
    }
    public void OnUnexpectedError(Exception exception)
    {
        // An exit code already set by an earlier failure is kept, and 1603 is used only when none
        // was recorded.
        if (FinalExitCode == 0) FinalExitCode = 1603;
        if (IsHeadless || _autoUninstall || _autoRepair) Dispatcher.CurrentDispatcher.InvokeShutdown();
        else Fail("安装程序遇到问题：" + exception.Message);
    }
    private void Fail(string message) { OperationRunning = false; ErrorMessage = message; CurrentView = new ErrorView { DataContext = this }; }
    /// <summary>
    /// These versions are matched exactly with Version equality, which compares all four parts. So
    /// "0.9.8" parses with revision -1 and does not match 0.9.8.0.
    /// </summary>
    private static readonly Version[] SupportedUsbIpWin2Versions = [new Version(0, 9, 7, 7), new Version(0, 9, 8, 0), new Version(0, 9, 8, 1)];

    private bool TryGetUnsupportedUsbIpWin2Version(out string version)
    {
        version = string.Empty;
        try
        {
            var rawVersion = _engine.GetVariableString("UsbIpWin2Version");
            if (string.IsNullOrWhiteSpace(rawVersion)) return false;
            version = rawVersion.Trim().TrimStart('v');
            return !Version.TryParse(version, out var parsedVersion) || Array.IndexOf(SupportedUsbIpWin2Versions, parsedVersion) < 0;
        }
        catch { return false; }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Wraps a delegate as an ICommand. If no predicate is given, the command can always execute.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;
    public RelayCommand(Action execute, Func<bool>? canExecute = null) { _execute = execute ?? throw new ArgumentNullException(nameof(execute)); _canExecute = canExecute; }
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
    /// <summary>
    /// Subscribers are attached to CommandManager.RequerySuggested, so CanExecute is re-queried
    /// when InvalidateRequerySuggested is called or WPF raises a requery itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
