/*
 * Runs a page for sending and receiving files over the local network, plus a second tab that only
 * navigates to the web transfer pages. A send goes from picking a file, to device discovery
 * filling the list, to choosing a device, to SendFileAsync. A receive answers discovery and
 * listens, then asks the user to accept or reject each incoming request. Service events arrive
 * through handlers that use Dispatcher.Invoke to update the controls. Cancel, Back and switching
 * to the web tab share one teardown: cancel _cts, stop both services, then reset the UI (Back
 * navigates away instead of resetting).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Pages
{
    public partial class FileTransferPage : Page
    {
        /// <summary>
        /// One discovery and one transfer service per page instance; their event handlers are
        /// attached once, in the constructor.
        /// </summary>
        private readonly DeviceDiscovery _discovery = new();
        private readonly FileTransferService _transfer = new();
        /// <summary>
        /// Bound as the device list's ItemsSource; a plain List raises no change notifications, so
        /// each edit is followed by Items.Refresh or rebinding.
        /// </summary>
        private readonly List<DeviceInfo> _devices = new();
        /// <summary>
        /// Replaced whenever discovery or receiving starts, so cancel paths only cancel the most
        /// recent session.
        /// </summary>
        private CancellationTokenSource? _cts;
        private DeviceInfo? _selectedDevice;
        /// <summary>
        /// Non-null only while a send is set up; the Success handler relies on this to tell a send
        /// from a receive.
        /// </summary>
        private string? _selectedFilePath;
        private string? _selectedFileName;
        private long _selectedFileSize;
        /// <summary>
        /// Read from settings both here and in OnLoaded, so a path changed in settings applies when
        /// the page loads again.
        /// </summary>
        private string _saveDir = "";

        // Tab colors
        private static readonly SolidColorBrush TabActive = new SolidColorBrush(Color.FromRgb(0, 120, 212));     // #0078D4
        private static readonly SolidColorBrush TabIdle = new SolidColorBrush(Color.FromRgb(34, 255, 255));       // #22FFFF
        private static readonly SolidColorBrush TabActiveFg = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // White
        private static readonly SolidColorBrush TabIdleFg = new SolidColorBrush(Color.FromRgb(221, 255, 255));   // #DDFFFF

        public FileTransferPage()
        {
            InitializeComponent();
            // OnLoaded reloads the save path every time the page is shown, not only on first
            // construction.
            Loaded += OnLoaded;

            // 读取设置中的保存路径
            _saveDir = Helpers.SettingsHelper.GetTransferPath();
            // CreateDirectory does nothing if the folder exists, so the receive target is present
            // before StartReceiveAsync can use it.
            Directory.CreateDirectory(_saveDir);

            _discovery.DeviceFound += OnDeviceFound;
            _discovery.Error += OnError;

            _transfer.StateChanged += OnTransferStateChanged;
            // Progress arrives as a whole percent; Dispatcher.Invoke moves the update onto the
            // thread that owns the progress controls.
            _transfer.ProgressChanged += p => Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = p;
                TxtProgress.Text = $"{p}%";
            });
            _transfer.ReceiveRequest += OnReceiveRequest;
            _transfer.ErrorOccurred += OnTransferError;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 每次进入页面都读取最新保存路径
            _saveDir = Helpers.SettingsHelper.GetTransferPath();
            Directory.CreateDirectory(_saveDir);
        }

        // ========== Navigation ==========

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Cancel first, then stop both services, so discovery and receiving started here are
            // halted before leaving the page.
            _cts?.Cancel();
            _discovery.Stop();
            _transfer.Stop();
            NavigationService?.GoBack();
        }

        // ========== Tab Switching ==========

        private void BtnTabLocal_Click(object sender, RoutedEventArgs e) => SwitchTab(true);
        private void BtnTabWeb_Click(object sender, RoutedEventArgs e) => SwitchTab(false);

        private void SwitchTab(bool local)
        {
            PanelLocal.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
            PanelWeb.Visibility = local ? Visibility.Collapsed : Visibility.Visible;

            BtnTabLocal.Background = local ? TabActive : TabIdle;
            BtnTabLocal.Foreground = local ? TabActiveFg : TabIdleFg;
            BtnTabWeb.Background = local ? TabIdle : TabActive;
            BtnTabWeb.Foreground = local ? TabIdleFg : TabActiveFg;

            // Leaving the local tab tears down any local session; returning to it only changes
            // visibility and colours.
            if (!local)
            {
                _cts?.Cancel();
                _discovery.Stop();
                _transfer.Stop();
                ResetUI();
            }
        }

        // ========== Web Tab ==========

        private void BtnWebSend_Click(object sender, RoutedEventArgs e)
            => NavigationService?.Navigate(new WebSendPage());

        private void BtnWebReceive_Click(object sender, RoutedEventArgs e)
            => NavigationService?.Navigate(new WebReceivePage());

        private void BtnWebHistory_Click(object sender, RoutedEventArgs e)
            => NavigationService?.Navigate(new WebHistoryPage("web"));

        /// <summary>
        /// WebHistoryPage takes "web" or "local" to pick which history it shows.
        /// </summary>
        private void BtnLocalHistory_Click(object sender, RoutedEventArgs e)
            => NavigationService?.Navigate(new WebHistoryPage("local"));

        // ========== Local Tab - Send ==========

        private void BtnSendFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要发送的文件",
                Filter = "所有文件 (*.*)|*.*",
                Multiselect = false
            };
            // ShowDialog returns a nullable bool; only true counts, so a cancelled dialog leaves
            // the previous selection unchanged.
            if (dlg.ShowDialog() == true)
            {
                _selectedFilePath = dlg.FileName;
                _selectedFileName = Path.GetFileName(_selectedFilePath);
                // Size is read once here and later passed both to the sender and to the history
                // entry.
                _selectedFileSize = new FileInfo(_selectedFilePath).Length;
                SetStatus($"已选择: {_selectedFileName}\n{FormatFileSize(_selectedFileSize)}");
                StartDeviceDiscovery();
            }
        }

        /// <summary>
        /// async void event-style method: any discovery exception is swallowed below so it cannot
        /// escape the UI thread.
        /// </summary>
        private async void StartDeviceDiscovery()
        {
            _devices.Clear();
            _selectedDevice = null;
            // Setting null and then the list again forces the control to rebind to the cleared
            // list.
            DeviceListBox.ItemsSource = null;
            DeviceListBox.ItemsSource = _devices;
            DeviceListBox.Visibility = Visibility.Visible;
            BtnConfirmDevice.Visibility = Visibility.Collapsed;
            ProgressBar.Visibility = Visibility.Collapsed;
            TxtProgress.Visibility = Visibility.Collapsed;
            BtnSendFile.Visibility = Visibility.Collapsed;
            BtnReceiveFile.Visibility = Visibility.Collapsed;
            BtnCancel.Visibility = Visibility.Visible;
            SetStatus("正在查找设备...\n请确保接收方已打开接收页面");

            _cts = new CancellationTokenSource();
            try
            {
                // Returns when discovery finishes or the token is cancelled; cancellation and
                // errors are caught alike.
                await _discovery.StartDiscoverAsync(_cts.Token);
            }
            catch { }

            // Runs once discovery ends; if devices were found the last "found N devices" status
            // stays in place.
            if (_devices.Count == 0)
                SetStatus("未找到设备\n请确保两台设备在同一WiFi下，且接收方已打开接收页面");
        }

        private void OnDeviceFound(string ip, string name)
        {
            // Duplicates are detected by IP only, so the first name reported for an address is the
            // one kept.
            Dispatcher.Invoke(() =>
            {
                if (_devices.Any(d => d.Ip == ip)) return;
                _devices.Add(new DeviceInfo { Ip = ip, Name = name });
                DeviceListBox.Items.Refresh();
                SetStatus($"已发现 {_devices.Count} 台设备\n点击选择设备，再点确认发送");
            });
        }

        private void DeviceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem becomes null when the selection is cleared, for example after the list
            // is refreshed or emptied.
            if (DeviceListBox.SelectedItem is DeviceInfo device)
            {
                _selectedDevice = device;
                BtnConfirmDevice.Visibility = Visibility.Visible;
                SetStatus($"已选择: {device.Name} ({device.Ip})\n点击「确认发送」按钮开始传输");
            }
            else
            {
                _selectedDevice = null;
                BtnConfirmDevice.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnConfirmDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice != null)
                SendFileToDevice(_selectedDevice);
        }

        private async void SendFileToDevice(DeviceInfo device)
        {
            // Without a chosen file there is nothing to send, so the confirm click does nothing.
            if (_selectedFilePath == null) return;

            // The list stays disabled during the send; Rejected, Error and a thrown exception are
            // the paths that enable it again.
            DeviceListBox.IsEnabled = false;
            BtnConfirmDevice.Visibility = Visibility.Collapsed;
            SetStatus($"正在连接 {device.Name}...");

            try
            {
                var fileStream = File.OpenRead(_selectedFilePath);
                var myName = GetDeviceName();
                // The outcome is reported through StateChanged, ProgressChanged and ErrorOccurred,
                // not through this awaited call.
                await _transfer.SendFileAsync(device.Ip, myName, fileStream, _selectedFileName, _selectedFileSize);
            }
            catch (Exception ex)
            {
                SetStatus($"发送失败: {ex.Message}");
                // Re-enabling the list lets the user pick another device and try again.
                DeviceListBox.IsEnabled = true;
            }
        }

        // ========== Local Tab - Receive ==========

        private async void BtnReceiveFile_Click(object sender, RoutedEventArgs e)
        {
            BtnSendFile.Visibility = Visibility.Collapsed;
            BtnReceiveFile.Visibility = Visibility.Collapsed;
            BtnCancel.Visibility = Visibility.Visible;
            DeviceListBox.Visibility = Visibility.Collapsed;
            BtnConfirmDevice.Visibility = Visibility.Collapsed;
            SetStatus("等待发送方连接...\n请确保两台设备在同一WiFi下");

            // One token is shared by the discovery responder and the receiver, so Cancel stops
            // both together.
            _cts = new CancellationTokenSource();
            var myName = GetDeviceName();
            // Started without awaiting so the receive listener below starts at the same time.
            _discovery.StartRespondAsync(myName, _cts.Token);

            await _transfer.StartReceiveAsync(_saveDir, myName, _cts.Token);
        }

        // ========== Receive Confirmation ==========

        private void OnReceiveRequest(string senderName, string fileName, long fileSize)
        {
            // Dispatcher.Invoke is synchronous, so the thread raising ReceiveRequest waits until
            // the user answers the modal box.
            Dispatcher.Invoke(() =>
            {
                var result = MessageBox.Show(
                    $"{senderName} 想要发送文件：\n\n" +
                    $"{fileName}\n" +
                    $"大小：{FormatFileSize(fileSize)}\n\n" +
                    $"是否接收？",
                    "接收文件请求",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SetStatus($"正在接收: {fileName}");
                    ProgressBar.Visibility = Visibility.Visible;
                    TxtProgress.Visibility = Visibility.Visible;
                    ProgressBar.Value = 0;
                    TxtProgress.Text = "0%";
                    // Not awaited here; progress and completion come back through the service
                    // events.
                    _transfer.AcceptFileAsync();
                }
                else
                {
                    // After a reject the page keeps listening, so the status invites the next
                    // sender.
                    _transfer.RejectFile();
                    SetStatus("已拒绝，等待下一个发送方...");
                }
            });
        }

        // ========== Transfer Events ==========

        private void OnTransferStateChanged(FileTransferService.TransferState state)
        {
            Dispatcher.Invoke(() =>
            {
                // Error only re-enables the list; the message text itself arrives separately
                // through OnTransferError.
                switch (state)
                {
                    case FileTransferService.TransferState.Connecting:
                        SetStatus("正在连接...");
                        break;
                    case FileTransferService.TransferState.WaitingConfirm:
                        SetStatus("等待对方确认...");
                        break;
                    case FileTransferService.TransferState.Transferring:
                        ProgressBar.Visibility = Visibility.Visible;
                        TxtProgress.Visibility = Visibility.Visible;
                        SetStatus("正在传输...");
                        break;
                    case FileTransferService.TransferState.Success:
                        SetStatus("传输完成！");
                        // Only a send has a selected file; a receive is recorded when FILE_SAVED
                        // arrives, so nothing is added for it here.
                        if (_selectedFilePath != null)
                            LocalTransferHistory.Add(_selectedFileName ?? "未知文件", _selectedFilePath, _selectedFileSize, false);
                        // The modal box blocks until dismissed, then ResetUI returns the page to
                        // its starting buttons.
                        MessageBox.Show("文件传输成功！", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                        ResetUI();
                        break;
                    case FileTransferService.TransferState.Rejected:
                        SetStatus("对方拒绝了文件");
                        // Rejection keeps the chosen file so another device can be selected from
                        // the re-enabled list.
                        DeviceListBox.IsEnabled = true;
                        break;
                    case FileTransferService.TransferState.Error:
                        DeviceListBox.IsEnabled = true;
                        break;
                }
            });
        }

        private void OnTransferError(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                // ErrorOccurred also carries the receive-complete notice: "FILE_SAVED|" (11
                // characters) followed by the path, e.g. "FILE_SAVED|D:\Recv\a.txt" gives
                // "D:\Recv\a.txt".
                if (msg.StartsWith("FILE_SAVED|"))
                {
                    var filePath = msg.Substring(11);
                    long fileSize = 0;
                    // If the saved file cannot be read, the history entry is recorded with size 0.
                    try { fileSize = new FileInfo(filePath).Length; } catch { }
                    LocalTransferHistory.Add(Path.GetFileName(filePath), filePath, fileSize, true);
                    SetStatus($"接收完成\n文件保存在: {filePath}");

                    var openResult = MessageBox.Show(
                        $"文件已保存到:\n{filePath}\n\n是否打开文件？",
                        "接收完成",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    if (openResult == MessageBoxResult.Yes)
                    {
                        // UseShellExecute opens the file with its associated application; any
                        // failure to launch is ignored.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
                        catch { }
                    }
                    ResetUI();
                }
                else
                {
                    // Any message without the prefix is shown as an error in the status text.
                    SetStatus($"错误: {msg}");
                }
            });
        }

        private void OnError(string msg)
        {
            Dispatcher.Invoke(() => SetStatus(msg));
        }

        // ========== Cancel & Reset ==========

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The same teardown as Back and the web tab, but the page stays and returns to its
            // initial state.
            _cts?.Cancel();
            _discovery.Stop();
            _transfer.Stop();
            ResetUI();
        }

        /// <summary>
        /// Clears the selection, device list and progress display and shows the send/receive
        /// buttons; it does not touch _cts or the services, so callers stop those first when
        /// needed.
        /// </summary>
        private void ResetUI()
        {
            _selectedFilePath = null;
            _selectedDevice = null;
            _devices.Clear();
            // The list was cleared in place, so the control must be told to refresh.
            DeviceListBox.Items.Refresh();
            DeviceListBox.Visibility = Visibility.Collapsed;
            BtnConfirmDevice.Visibility = Visibility.Collapsed;
            ProgressBar.Visibility = Visibility.Collapsed;
            TxtProgress.Visibility = Visibility.Collapsed;
            BtnSendFile.Visibility = Visibility.Visible;
            BtnReceiveFile.Visibility = Visibility.Visible;
            BtnCancel.Visibility = Visibility.Collapsed;
            SetStatus("选择发送或接收文件");
        }

        // ========== Helpers ==========

        private void SetStatus(string text)
        {
            TxtStatus.Text = text;
            // The live-region event lets screen readers announce the new status; no peer is
            // created when nothing is listening.
            if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                UIElementAutomationPeer.CreatePeerForElement(TxtStatus)
                    ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private static string GetDeviceName()
        {
            return Helpers.SettingsHelper.GetDeviceName();
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 1536 gives "1.5 KB", 5368709120 gives "5.0 GB".
        /// </summary>
        private static string FormatFileSize(long size)
        {
            if (size < 1024) return $"{size} B";
            if (size < 1024 * 1024) return $"{size / 1024.0:F1} KB";
            // The long literal keeps this gigabyte threshold in 64-bit arithmetic.
            if (size < 1024L * 1024 * 1024) return $"{size / (1024.0 * 1024):F1} MB";
            return $"{size / (1024.0 * 1024 * 1024):F1} GB";
        }
    }
}
