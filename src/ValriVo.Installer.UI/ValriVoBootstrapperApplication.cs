using System;
using System.Windows;
using System.Windows.Threading;
using ValriVo.Installer.UI.ViewModels;
using ValriVo.Installer.UI.Views;
using WixToolset.BootstrapperApplicationApi;

namespace ValriVo.Installer.UI;

/// <summary>
/// Bootstrapper application: forwards engine events to the dispatcher; the UI and the
/// decision rules live in MainViewModel.
/// </summary>
public sealed class ValriVoBootstrapperApplication : BootstrapperApplication
{
    private IBootstrapperCommand? _command;
    private MainViewModel? _viewModel;
    private Dispatcher? _dispatcher;

    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        // Kept for Run, which hands it to the view model and reads Display from it.
        _command = args.Command;
    }

    protected override void Run()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;

        if (Application.Current == null)
        {
            // Constructing App sets Application.Current, which is why the instance itself is
            // discarded.
            _ = new App();
        }

        _viewModel = new MainViewModel(engine, _command!);

        // Even if a view handler slips, a crash must never leave the engine without Quit().
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps the dispatcher loop alive, so Dispatcher.Run can
            // still return and Quit is reached.
            e.Handled = true;
            engine.Log(LogLevel.Error, "安装界面出错：" + e.Exception);
            _viewModel.OnUnexpectedError(e.Exception);
        };

        // Engine/BA events arrive on BA threads — always hop to the dispatcher.
        DetectComplete += (_, e) => _dispatcher.Invoke(() => _viewModel.OnDetectComplete(e));
        PlanComplete += (_, e) => _dispatcher.Invoke(() => _viewModel.OnPlanComplete(e));
        ApplyComplete += (_, e) => _dispatcher.Invoke(() => _viewModel.OnApplyComplete(e));
        ExecuteProgress += (_, e) => _dispatcher.Invoke(() => _viewModel.OnExecuteProgress(e));
        ExecuteMsiMessage += (_, e) => _dispatcher.Invoke(() => _viewModel.OnExecuteMsiMessage(e));
        Error += (_, e) => _dispatcher.Invoke(() => _viewModel.OnError(e));

        if (_command!.Display == Display.Full)
        {
            var window = new MainWindow { DataContext = _viewModel };
            Application.Current.MainWindow = window;

            // Closing the window ends the dispatcher loop, letting Run fall through to Quit.
            window.Closed += (_, __) => _dispatcher.InvokeShutdown();
            // Start detect only after the window exists.
            engine.Detect();
            window.Show();
            window.Activate();
        }
        else
        {
            // This must run before Detect so OnDetectComplete already sees IsHeadless and starts
            // the operation by itself.
            _viewModel.RunHeadless();
            engine.Detect();
        }

        // Blocks until shutdown. The exit code is whatever the view model recorded last.
        Dispatcher.Run();
        engine.Quit(_viewModel.FinalExitCode);
    }
}
