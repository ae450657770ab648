/*
 * Dialog that asks how to apply an update. Create fills in the version line and the changelog and
 * shows either the desktop button row or the store button row. Each button handler stores the
 * chosen option in Choice and sets DialogResult, which closes a window opened with ShowDialog. The
 * caller reads Choice after ShowDialog returns.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TeltaVel.Windows;

public partial class UpdatePromptWindow : Window
{
    /// <summary>
    /// Closing the window without a button leaves this at its initial value.
    /// </summary>
    public UpdateChoice Choice { get; private set; }

    /// <summary>
    /// Private, so windows are built only through Create, which fills in the texts.
    /// </summary>
    private UpdatePromptWindow()
    {
        InitializeComponent();

        // In the designer the styling step is skipped, so the application resource lookup does not
        // run there.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        StyleButton(BtnDirect);
        StyleButton(BtnBrowser);
        StyleButton(BtnCancel);
        StyleButton(BtnStore);
        StyleButton(BtnCancelStore);
    }

    public static UpdatePromptWindow Create(bool isStore, string versionLine, string changelog)
    {
        var win = new UpdatePromptWindow();
        win.TxtVersionLine.Text = versionLine;
        win.TxtChangelog.Text = changelog;
        if (isStore)
        {
            win.PcButtons.Visibility = Visibility.Collapsed;
            win.StoreButtons.Visibility = Visibility.Visible;
        }
        else
        {
            win.PcButtons.Visibility = Visibility.Visible;
            win.StoreButtons.Visibility = Visibility.Collapsed;
        }
        return win;
    }

    private static void StyleButton(Button btn)
    {
        btn.Style = (Style)Application.Current.Resources["DialogButton"];
    }

    private void BtnDirect_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.Direct;
        // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog return
        // true.
        DialogResult = true;
    }

    private void BtnBrowser_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.Browser;
        DialogResult = true;
    }

    private void BtnStore_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.Store;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.None;
        // False makes ShowDialog return false, and Choice is set to None explicitly.
        DialogResult = false;
    }
}
