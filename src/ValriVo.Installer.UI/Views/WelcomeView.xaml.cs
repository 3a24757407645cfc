using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValriVo.Installer.UI.Views;

/// <summary>
/// Welcome view with subtle entrance motion (0.36s opacity fade).
/// </summary>
public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        // Starts hidden so no frame renders at full opacity before the fade-in.
        Opacity = 0;
        Loaded += (_, __) => BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(360)));
    }
}
