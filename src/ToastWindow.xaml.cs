using System;
using System.Windows;
using System.Windows.Threading;

namespace TeltaVel.Windows;

public partial class ToastWindow : Window {
    readonly DispatcherTimer _timer;

    ToastWindow() {
        InitializeComponent();
        ShowInTaskbar = false;
        // Each toast closes itself about 2.6 s after Show starts the timer; the timer stops at its
        // first tick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
        _timer.Tick += (_, _) => { _timer.Stop(); Close(); };
    }
    public static void Show(string message) {
        // Invoke lets callers on any thread use this. It does nothing when there is no
        // Application.
        Application.Current?.Dispatcher.Invoke(() => {
            var toast = new ToastWindow { TxtToast = { Text = message } };
            var area = SystemParameters.WorkArea;
            toast.Left = area.Right - toast.Width - 24;
            // The window is 44 high, so its bottom edge sits 16 px above the work area.
            toast.Top = area.Bottom - 60;
            toast.Show();
            toast.Activate();
            toast._timer.Start();
        });
    }
}
