/*
 * Code-behind for the error details view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValriVo.Installer.UI.Views;

/// <summary>Error details view.</summary>
public partial class ErrorView : UserControl
{
    public ErrorView()
    {
        InitializeComponent();
    }
}
