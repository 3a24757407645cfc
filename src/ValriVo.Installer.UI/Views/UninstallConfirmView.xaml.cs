/*
 * Code-behind for the uninstall confirmation body; it only loads its markup.
 */
using System.Windows.Controls;

namespace ValriVo.Installer.UI.Views;

/// <summary>Uninstall confirmation body.</summary>
public partial class UninstallConfirmView : UserControl
{
    public UninstallConfirmView()
    {
        InitializeComponent();
    }
}
