using System.Windows;

namespace ValriVo.Installer.UI;

/// <summary>
/// WPF application object hosting the installer views.
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Loads the resources and settings declared in App.xaml.
        InitializeComponent();
    }
}
