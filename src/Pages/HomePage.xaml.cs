/*
 * Shows the start page: fixed buttons navigate to the other pages, and a tile panel lists the home
 * entries of enabled plugins. Tiles are rebuilt on every Loaded and after the settings dialog
 * closes. Each tile stores "pluginId|entryId" in its Uid, which the click handler splits to call
 * PluginManager.ExecuteHomeEntry.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Pages
{
    public partial class HomePage : Page
    {
        /// <summary>
        /// Tile backgrounds cycle through this palette by tile position.
        /// </summary>
        private static readonly string[] TileColors = new[]
        {
            "#0078D4", "#E74856", "#10893E", "#6B69D6",
            "#F7630C", "#8764B8", "#00B7C3", "#C239B3"
        };

        public HomePage()
        {
            InitializeComponent();
            // Rebuilding on every Loaded makes tiles reflect plugin changes when the user
            // navigates back here.
            Loaded += (_, _) => LoadPluginTiles();
        }

        private void BtnFileTransfer_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new FileTransferPage());
        }

        private void BtnPluginMarket_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new PluginMarketPage());
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new AboutPage());
        }

        private void BtnRemoteControl_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("实验室功能开发中，敬请期待...", "实验室", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TransferSettingsWindow { Owner = Window.GetWindow(this) };
            // ShowDialog is modal, so tiles are rebuilt only after the settings window closes.
            dlg.ShowDialog();
            LoadPluginTiles();
        }

        /// <summary>
        /// 动态加载插件首页入口 — Tile 风格
        /// </summary>
        private void LoadPluginTiles()
        {
            // Clearing first stops repeated loads from stacking duplicate tiles.
            PluginTiles.Children.Clear();
            var plugins = PluginManager.Instance.GetAllPlugins();
            bool hasAny = false;
            int index = 0;

            foreach (var plugin in plugins)
            {
                // Disabled plugins and plugins with no home entries produce no tiles.
                if (!plugin.Enabled) continue;
                if (plugin.HomeEntries == null || plugin.HomeEntries.Count == 0) continue;

                foreach (var entry in plugin.HomeEntries)
                {
                    hasAny = true;
                    // The index counts tiles across all plugins, so the ninth tile (index 8) wraps
                    // back to the first palette colour.
                    var btn = new Button
                    {
                        Content = entry.Name,
                        Tag = ResolveIcon(entry.Icon),
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TileColors[index % TileColors.Length])),
                        Style = (Style)FindResource("TileButton"),
                        Uid = plugin.Id + "|" + entry.Id
                    };
                    // The accessible name is the entry name, or the plugin name when the entry
                    // name is blank.
                    btn.SetValue(AutomationProperties.NameProperty, GetAutomationName(entry.Name, plugin.Name));
                    btn.Click += PluginTile_Click;
                    PluginTiles.Children.Add(btn);
                    index++;
                }
            }

            // The whole tile section is hidden when no plugin supplied an entry.
            PluginTilesBorder.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PluginTile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || string.IsNullOrEmpty(btn.Uid)) return;
            var parts = btn.Uid.Split('|');
            // An id containing '|' splits into more than two parts, and such a tile click is
            // ignored.
            if (parts.Length != 2) return;
            var pluginId = parts[0];
            var entryId = parts[1];
            PluginManager.Instance.ExecuteHomeEntry(pluginId, entryId);
        }

        private static string ResolveIcon(string? icon)
        {
            // A blank icon gets the default glyph.
            if (string.IsNullOrWhiteSpace(icon)) return "\uE734";
            var trimmed = icon.Trim();
            // A single character is taken to be the glyph itself and used unchanged.
            if (trimmed.Length == 1) return trimmed;
            // Other values are lowercased and matched against English or Chinese keywords;
            // anything unmatched gets the default glyph.
            return trimmed.ToLowerInvariant() switch
            {
                "music" or "歌曲" or "音乐" => "\uEC4F",
                "video" or "影视" or "视频" => "\uE714",
                "工具" or "tool" => "\uE2C7",
                "网络" or "network" => "\uE968",
                _ => "\uE734"
            };
        }

        private static string GetAutomationName(string entryName, string pluginName)
        {
            return !string.IsNullOrWhiteSpace(entryName) ? entryName : pluginName;
        }
    }
}
