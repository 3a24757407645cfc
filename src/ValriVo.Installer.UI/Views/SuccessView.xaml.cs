/*
 * Code-behind for the success view; it only loads its markup.
 */
using System.Windows.Controls;

namespace ValriVo.Installer.UI.Views;

/// <summary>Success view.</summary>
public partial class SuccessView : UserControl
{
    public SuccessView()
    {
        InitializeComponent();
    }
}
