/*
 * Cycles a fixed list of tips in a text element every 4.5 seconds while the control is loaded.
 * Each tick fades the text out over 220 ms, swaps in the next tip, then fades it back in. The
 * timer is created on load and stopped and dropped on unload, so a reload starts a fresh timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValriVo.Installer.UI.Views;

/// <summary>
/// Progress view with a 4.5s tip crossfade (code-behind timer).
/// </summary>
public partial class ProgressView : UserControl
{
    private static readonly string[] Tips =
    {
        "同一个 USB 同一时间只给一个人用。",
        "对方用完后，USB 会自动回到你的电脑。",
        "共享码只发给你信任的人。",
        "无界CA 不保存你的 USB 密码。"
    };

    private DispatcherTimer? _timer;
    private int _index;

    public ProgressView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer?.Stop();
        _timer = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        Animate(TipText, 1.0, 0.0, () =>
        {
            // Wraps after the last tip: with four tips, index 3 becomes 0.
            _index = (_index + 1) % Tips.Length;
            TipText.Text = Tips[_index];
            Animate(TipText, 0.0, 1.0, null);
        });
    }

    private static void Animate(UIElement element, double from, double to, Action? completed)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220));
        if (completed != null)
        {
            anim.Completed += (_, __) => completed();
        }

        element.BeginAnimation(OpacityProperty, anim);
    }
}
