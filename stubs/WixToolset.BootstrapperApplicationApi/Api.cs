// Stand-in for the WiX Burn engine's managed API (WixToolset.BootstrapperApplicationApi): the Burn engine is a
// host program; these are only the types and members the ValriVo installer uses.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>
/// These enums hold only the members the installer uses. The real ones have more, such as Unknown
/// ahead of the others in LaunchAction and Display, so the numeric values here differ from the real
/// API.
/// </summary>
public enum LaunchAction { Install, Modify, Repair, Uninstall }
public enum Display { None, Passive, Full }
public enum RelationType { None, Upgrade }
public enum LogLevel { Standard, Error }

public interface IBootstrapperCommand
{
    LaunchAction Action { get; }
    Display Display { get; }
    RelationType Relation { get; }
}

public interface IEngine
{
    string? GetVariableString(string name);
    long GetVariableNumeric(string name);
    void SetVariableNumeric(string name, long value);
    void Detect();
    void Plan(LaunchAction action);
    void Apply(IntPtr hwndParent);
    void Log(LogLevel level, string message);
    void Quit(int exitCode);
}

public sealed class CreateEventArgs(IBootstrapperCommand command) : EventArgs { public IBootstrapperCommand Command { get; } = command; }
public sealed class DetectCompleteEventArgs(int status) : EventArgs { public int Status { get; } = status; }
public sealed class PlanCompleteEventArgs(int status) : EventArgs { public int Status { get; } = status; }
public sealed class ApplyCompleteEventArgs(int status) : EventArgs { public int Status { get; } = status; }
public sealed class ExecuteProgressEventArgs(int overallPercentage) : EventArgs { public int OverallPercentage { get; } = overallPercentage; }
public sealed class ExecuteMsiMessageEventArgs(string message) : EventArgs { public string Message { get; } = message; }
/// <summary>
/// The real ErrorEventArgs carries more than code and message, including ErrorType, PackageId and a
/// Result the application sets to answer the engine.
/// </summary>
public sealed class ErrorEventArgs(int errorCode, string errorMessage) : EventArgs
{
    public int ErrorCode { get; } = errorCode;
    public string ErrorMessage { get; } = errorMessage;
}

public abstract class BootstrapperApplication
{
    protected IEngine engine = null!;

    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;
    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;
    public event EventHandler<ErrorEventArgs>? Error;

    protected virtual void OnCreate(CreateEventArgs args) { }
    protected abstract void Run();

    internal void Start(IEngine host, IBootstrapperCommand command)
    {
        engine = host;
        OnCreate(new CreateEventArgs(command));
        Run();
    }

    internal void RaiseDetectComplete(int status) => DetectComplete?.Invoke(this, new(status));
    internal void RaisePlanComplete(int status) => PlanComplete?.Invoke(this, new(status));
    internal void RaiseApplyComplete(int status) => ApplyComplete?.Invoke(this, new(status));
    internal void RaiseExecuteProgress(int percentage) => ExecuteProgress?.Invoke(this, new(percentage));
    internal void RaiseExecuteMsiMessage(string message) => ExecuteMsiMessage?.Invoke(this, new(message));
    internal void RaiseError(int code, string message) => Error?.Invoke(this, new(code, message));
}
