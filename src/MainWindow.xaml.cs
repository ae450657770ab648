/*
 * Hosts the application's main borderless window. It shows HomePage in a frame and adds custom
 * title-bar drag, double-click maximize and window buttons. Native window chrome is replaced once
 * the window handle exists, with rounded corners asked for on Windows 11. When the window first
 * loads it applies glass and, if the agreements have not been accepted, shows a modal agreement
 * dialog and shuts the application down if the user declines. Other code can call ShowMainPanel to
 * bring the window forward or NavigateToPluginMarket to change the page.
 */
using System;
using TeltaVel.Windows.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace TeltaVel.Windows
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            SourceInitialized += OnSourceInitialized;

            // The title depends on the executing assembly's name, so builds named differently get
            // different titles without any code change.
            var asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name ?? "TeltaVel";
            Title = asmName.Contains("PC版") ? "乐享工具箱 PC版" : "乐享工具箱";
            TxtTitle.Text = Title;
            MainFrame.Navigate(new Pages.HomePage());
        }

        /// <summary>
        /// This runs once the native handle exists, which DwmSetWindowAttribute needs. A caption
        /// height of 0 leaves dragging to TitleBar_MouseDown, and the 4-pixel border keeps the
        /// window resizable.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;

            var chrome = new System.Windows.Shell.WindowChrome
            {
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(4),
                CaptionHeight = 0,
                UseAeroCaptionButtons = false
            };
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, chrome);

            if (GlassHelper.IsWindows11OrLater())
            {
                // Asks DWM for rounded corners on Windows 11 or later. Any error is ignored, and
                // the window then keeps its default corners.
                try { int rounded = DWMWCP_ROUND; DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref rounded, sizeof(int)); } catch { }
            }
        }

        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// The agreement check runs on every load. A decline shuts the whole application down, not
        /// just this window.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            GlassHelper.ApplyGlass(this);
            if (!SettingsHelper.IsAgreementsAccepted())
            {
                var agreementWindow = new AgreementWindow { Owner = this };
                agreementWindow.ShowDialog();
                if (!agreementWindow.Agreed)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // A double-click toggles maximize the same way as the maximize button. Any other
                // left press starts a native drag, as in the login window.
                if (e.ClickCount == 2)
                {
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }
                else
                {
                    ReleaseCapture();
                    SendMessage(new WindowInteropHelper(this).Handle, 0xA1, 0x02, IntPtr.Zero);
                }
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Restores from minimized before Activate, so a minimized window actually appears.
        /// SetForegroundWindow errors are ignored because activation has already been tried.
        /// </summary>
        public void ShowMainPanel()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            try { SetForegroundWindow(new WindowInteropHelper(this).Handle); } catch { }
        }

        /// <summary>
        /// Navigates to a new PluginMarketPage instance each time, so page state is not reused
        /// between calls.
        /// </summary>
        public void NavigateToPluginMarket()
        {
            MainFrame.Navigate(new Pages.PluginMarketPage());
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
