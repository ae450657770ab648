/*
 * Starts the HotkeyManager singleton after base startup and stops it before base exit; any
 * exception from either call is discarded so launch and shutdown carry on.
 */
using Microsoft.Win32;
using System.Windows;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try { HotkeyManager.Instance.Start(); } catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { HotkeyManager.Instance.Stop(); } catch { }
            base.OnExit(e);
        }
    }
}
