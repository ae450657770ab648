/*
 * Borderless dialog that shows a given title and body text, lets the user drag it by its title bar
 * through a native Win32 call, and closes on its close button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TeltaVel.Windows
{
    public partial class AgreementViewWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        public AgreementViewWindow(string title, string content)
        {
            InitializeComponent();
            TxtTitle.Text = title;
            TxtContent.Text = content;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // ReleaseCapture runs first so that WPF no longer holds the mouse when the message
                // goes to this window's native handle.
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(this).Handle, 0xA1, 0x2, IntPtr.Zero);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
