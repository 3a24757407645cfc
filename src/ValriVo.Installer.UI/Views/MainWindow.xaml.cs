using System.Windows;
using System.Windows.Input;
using ValriVo.Installer.UI.ViewModels;

namespace ValriVo.Installer.UI.Views;

/// <summary>
/// Main installer window: drag bar = Grid, close control wired to the VM cancel-policy.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Raises Closing, so the cancel policy in Window_OnClosing applies here too.
        Close();
    }

    /// <summary>Closing the window routes through the cancel policy.</summary>
    private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // A false result vetoes the close; without a MainViewModel the window always closes.
        if (DataContext is MainViewModel vm && !vm.RequestWindowClose())
        {
            e.Cancel = true;
        }
    }
}
