// Stand-in for the WiX Burn engine (a host program) behind WixToolset.BootstrapperApplicationApi: a plain engine that
// reads the launch action, display and NAME=VALUE variables from the command line, keeps variables in memory, answers
// detect, plan and apply with success and progress, and remembers a finished install in a small record file.
using System.Reflection;

namespace WixToolset.BootstrapperApplicationApi;

public static class ManagedBootstrapperApplication
{
    /// <summary>Runs the bootstrapper application against the stand-in engine; the process exits with the code given to Quit.</summary>
    public static void Run(BootstrapperApplication application)
    {
        var raw = Environment.GetCommandLineArgs().Skip(1).ToList();
        var args = raw.Select(a => a.TrimStart('/', '-').ToLowerInvariant()).ToHashSet();
        var command = new Command(
            args.Contains("uninstall") ? LaunchAction.Uninstall : args.Contains("repair") ? LaunchAction.Repair : args.Contains("modify") ? LaunchAction.Modify : LaunchAction.Install,
            args.Contains("quiet") ? Display.None : args.Contains("passive") ? Display.Passive : Display.Full,
            args.Contains("upgrade") ? RelationType.Upgrade : RelationType.None);
        var engine = new Engine(application);
        foreach (var pair in raw.Where(a => a.Contains('=')).Select(a => a.Split('=', 2))) engine.SetVariableString(pair[0], pair[1]);
        engine.Log(LogLevel.Standard, $"启动：{command.Action}，界面 {command.Display}，关联 {command.Relation}");
        // Burn runs the application on a thread of its own, "UIThread", in the single-threaded apartment that WPF needs.
        var ui = new Thread(() => application.Start(engine, command)) { Name = "UIThread" };
        if (OperatingSystem.IsWindows()) ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        Environment.Exit(engine.ExitCode);
    }

    private sealed record Command(LaunchAction Action, Display Display, RelationType Relation) : IBootstrapperCommand;

    private sealed class Engine(BootstrapperApplication application) : IEngine
    {
        private readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["WixBundleVersion"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0",
            ["WixBundleLog"] = Path.Combine(Path.GetTempPath(), $"ValriVo_{DateTime.Now:yyyyMMddHHmmss}.log"),
            ["WixBundleInstalled"] = 0L,
        };
        private readonly Lock _gate = new();
        private readonly string _installedRecord = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WujieCA", "bundle-installed");
        private LaunchAction? _planned;

        public int ExitCode { get; private set; }

        public string? GetVariableString(string name) { lock (_gate) return _variables.TryGetValue(name, out var v) ? v.ToString() : null; }
        public long GetVariableNumeric(string name) { lock (_gate) return _variables.TryGetValue(name, out var v) ? Convert.ToInt64(v) : 0; }
        public void SetVariableNumeric(string name, long value) { lock (_gate) _variables[name] = value; Log(LogLevel.Standard, $"变量 {name} = {value}"); }
        public void SetVariableString(string name, string value) { lock (_gate) _variables[name] = value; Log(LogLevel.Standard, $"变量 {name} = {value}"); }

        public void Detect() => Work("检测", () =>
        {
            SetVariableNumeric("WixBundleInstalled", File.Exists(_installedRecord) ? 1 : 0);
            application.RaiseDetectComplete(0);
        });

        public void Plan(LaunchAction action) => Work($"计划 {action}", () => { _planned = action; application.RaisePlanComplete(0); });

        public void Apply(IntPtr hwndParent) => Work("应用", () =>
        {
            var action = _planned ?? throw new InvalidOperationException("应用前没有计划任何操作。");
            application.RaiseExecuteMsiMessage($"正在执行：{action}");
            for (var percent = 0; percent <= 100; percent += 5)
            {
                application.RaiseExecuteProgress(percent);
                Thread.Sleep(50);
            }
            if (action == LaunchAction.Uninstall) File.Delete(_installedRecord);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_installedRecord)!);
                File.WriteAllText(_installedRecord, GetVariableString("WixBundleVersion"));
            }
            application.RaiseApplyComplete(0);
        });

        public void Log(LogLevel level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (_gate) File.AppendAllText((string)_variables["WixBundleLog"], line);
        }

        public void Quit(int exitCode) { ExitCode = exitCode; Log(LogLevel.Standard, $"退出，退出码 {exitCode}"); }

        // Burn answers on its own thread: each request runs in the background and raises the application's events there.
        private void Work(string step, Action action) => Task.Run(() =>
        {
            Log(LogLevel.Standard, $"{step}：开始");
            try { action(); Log(LogLevel.Standard, $"{step}：完成"); }
            catch (Exception ex) { Log(LogLevel.Error, $"{step}失败：{ex.Message}"); application.RaiseError(1603, $"{step}失败：{ex.Message}"); }
        });
    }
}
