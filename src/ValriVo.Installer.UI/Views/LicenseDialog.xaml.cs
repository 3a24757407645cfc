/*
 * Shows a license confirmation window whose text comes from an RTF file next to the executing
 * assembly, or a short notice when that file is absent. The close and decline buttons both set
 * Accepted to false before closing, and the accept button sets it to true, so Accepted holds the
 * last button choice once the window has closed.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace ValriVo.Installer.UI.Views;

/// <summary>
/// License confirmation window. Content: LICENSE.rtf next to the assembly
/// (minimal notice when missing).
/// </summary>
public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
        LoadLicense();
    }

    /// <summary>
    /// Defaults to false, so closing the window without a button counts as not accepted.
    /// </summary>
    public bool Accepted { get; private set; }

    private void LoadLicense()
    {
        // If no directory name is found, the empty fallback makes the combined path relative to
        // the working directory.
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        var rtfPath = Path.Combine(assemblyDir, "LICENSE.rtf");
        if (File.Exists(rtfPath))
        {
            using var stream = File.OpenRead(rtfPath);
            // Loading into a range that spans the whole document replaces its content instead of
            // appending to it.
            new TextRange(LicenseText.Document.ContentStart, LicenseText.Document.ContentEnd)
                .Load(stream, DataFormats.Rtf);
        }
        else
        {
            LicenseText.AppendText("许可文件缺失，请关闭安装程序并联系管理员。\n");
        }
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, so only that button starts a drag.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }

    private void Decline_OnClick(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }

    private void Accept_OnClick(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }
}
