/*
 * Runs the plugin market page: a side navigation list, a browse list and a search list. On the
 * first Loaded event it fetches with no category and no query, builds the navigation items ("全部",
 * one per returned category, "搜索") and fills the browse list. Picking a navigation item either
 * shows the search panel or refetches the browse list for that category. Searches fetch with the
 * trimmed query. Every result list is rebuilt through Fill into Row objects that hold precomputed
 * display lines and the original plugin. The open button passes that plugin to PluginDetailPage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Pages
{
    /// <summary>插件市场页（左侧导航 + 浏览列表 + 搜索结果）。</summary>
    public partial class PluginMarketPage : Page
    {
        /// <summary>
        /// Set while _nav is rebuilt, so the SelectionChanged events raised by Clear, Add and
        /// SelectedIndex do not start extra fetches.
        /// </summary>
        private bool _building;
        /// <summary>
        /// Loaded can fire again whenever the page re-enters the visual tree, for example after
        /// navigating back. This flag limits the initial fetch to the first time.
        /// </summary>
        private bool _inited;

        private readonly ObservableCollection<NavItem> _nav = new ObservableCollection<NavItem>();
        private readonly ObservableCollection<Row> _browse = new ObservableCollection<Row>();
        private readonly ObservableCollection<Row> _search = new ObservableCollection<Row>();

        public PluginMarketPage()
        {
            InitializeComponent();
            // The controls stay bound to these same collections; later updates use Clear and Add
            // rather than replacing ItemsSource.
            NavList.ItemsSource = _nav;
            PluginList.ItemsSource = _browse;
            SearchList.ItemsSource = _search;
            Loaded += PluginMarketPage_Loaded;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        // ---------------- 加载 ----------------

        private async void PluginMarketPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_inited) return;
            _inited = true;
            await LoadNavAndAllAsync();
        }

        private async Task LoadNavAndAllAsync()
        {
            try
            {
                // Each market request in this page gets its own 20-second timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await Task.Run(() =>
                    PluginMarketService.FetchAsync("", "", cts.Token));

                _building = true;
                _nav.Clear();
                // Routing tags are "__all__", "cat:" plus the category name, and "__search__". The
                // selection handler reads them back from SelectedValue.
                _nav.Add(new NavItem { Label = "全部", Tag = "__all__" });
                if (result.Categories != null)
                {
                    foreach (var c in result.Categories)
                        _nav.Add(new NavItem { Label = c, Tag = "cat:" + c });
                }
                _nav.Add(new NavItem { Label = "搜索", Tag = "__search__" });
                // Selecting "全部" while _building is set avoids a second fetch; the initial result
                // fills the browse list directly below.
                NavList.SelectedIndex = 0;
                _building = false;

                Fill(_browse, result.Plugins);
                TxtBrowseTitle.Text = $"全部插件（{result.Total}）";
            }
            catch (Exception ex)
            {
                // The flag is reset here too, so a failure part-way through building does not
                // leave later selections ignored.
                _building = false;
                MessageBox.Show("加载插件市场失败：" + ex.Message, "提示");
            }
        }

        // ---------------- 侧边导航 ----------------

        private async void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_building) return;
            // Anything other than a string tag, such as no selection, is ignored.
            if (!(NavList.SelectedValue is string tag)) return;

            if (tag == "__search__")
            {
                PanelSearch.Visibility = Visibility.Visible;
                PanelBrowse.Visibility = Visibility.Collapsed;
                // Focus is deferred with BeginInvoke so it runs after the panel becomes visible.
                // Func<bool> matches Focus's bool return.
                Dispatcher.BeginInvoke(new Func<bool>(() => TxtSearch.Focus()), Array.Empty<object>());
                return;
            }

            PanelSearch.Visibility = Visibility.Collapsed;
            PanelBrowse.Visibility = Visibility.Visible;

            // "__all__" has no "cat:" prefix and so gives an empty category, which fetches
            // everything. "cat:工具" gives "工具", because Substring(4) skips the four-character
            // prefix.
            string category = tag.StartsWith("cat:") ? tag.Substring(4) : "";
            await LoadBrowseAsync(category);
        }

        private async Task LoadBrowseAsync(string category)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await Task.Run(() =>
                    PluginMarketService.FetchAsync(category, "", cts.Token));
                Fill(_browse, result.Plugins);
                // An empty category gives a title like "全部插件（30）"; otherwise the category name is
                // used, for example "工具（12）".
                TxtBrowseTitle.Text = (string.IsNullOrEmpty(category) ? "全部插件" : category)
                    + $"（{result.Total}）";
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载分类失败：" + ex.Message, "提示");
            }
        }

        // ---------------- 搜索 ----------------

        private void BtnSearch_Click(object sender, RoutedEventArgs e) { _ = DoSearchAsync(); }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same search as the button. The task is discarded because
            // DoSearchAsync handles its own exceptions.
            if (e.Key == Key.Enter) { _ = DoSearchAsync(); }
        }

        private async Task DoSearchAsync()
        {
            // Null text is treated as empty, and surrounding whitespace is removed before the
            // query is sent.
            string q = TxtSearch.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(q))
            {
                MessageBox.Show("请输入要搜索的插件名或关键词。", "提示");
                return;
            }
            // The button is disabled for the duration of the request and re-enabled in finally.
            BtnSearch.IsEnabled = false;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await Task.Run(() =>
                    PluginMarketService.FetchAsync("", q, cts.Token));
                Fill(_search, result.Plugins);
                TrySpeak($"搜索到{result.Total}个结果");
            }
            catch (Exception ex)
            {
                MessageBox.Show("搜索失败：" + ex.Message, "提示");
            }
            finally
            {
                BtnSearch.IsEnabled = true;
            }
        }

        // ---------------- 详情 ----------------

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            // This expects the clicked button's Tag to hold its Row; any other sender or Tag does
            // nothing.
            if (sender is Button b && b.Tag is Row row)
            {
                NavigationService?.Navigate(new PluginDetailPage(row.Plugin));
            }
        }

        // ---------------- 填充 ----------------

        private static void Fill(ObservableCollection<Row> target, List<PluginMarketService.MarketPlugin> list)
        {
            // The target is cleared first, so a null or empty list leaves it empty.
            target.Clear();
            if (list == null) return;
            foreach (var p in list)
            {
                string type = string.IsNullOrWhiteSpace(p.Type) ? "LXP" : p.Type.ToUpperInvariant();
                // The size suffix, including its separator, appears only for a positive size.
                string size = p.FileSize > 0 ? " · " + LocalTransferHistory.FormatSize(p.FileSize) : "";
                // For example, a plugin with a blank version and author and type "lua" gets the
                // MetaLine "v1.0.0 · LUA · 作者 未知".
                target.Add(new Row
                {
                    Plugin = p,
                    TitleLine = p.Name + (p.Official ? " ✓官方" : ""),
                    DescLine = string.IsNullOrWhiteSpace(p.Description) ? "暂无描述" : p.Description,
                    MetaLine = $"v{Or(p.Version, "1.0.0")} · {type} · 作者 {Or(p.Author, "未知")}{size}"
                });
            }
        }

        /// <summary>
        /// Whitespace-only strings count as blank and are replaced by the default.
        /// </summary>
        private static string Or(string s, string d) => string.IsNullOrWhiteSpace(s) ? d : s;

        private static void TrySpeak(string msg)
        {
            // Speech errors are swallowed so they cannot turn a successful search into an error.
            try { SpeechHelper.Speak(msg); } catch { }
        }

        // ---------------- 数据模型 ----------------

        private class NavItem
        {
            /// <summary>
            /// Label is the text shown in the navigation list.
            /// </summary>
            public string Label { get; set; } = "";
            /// <summary>
            /// Tag is the routing key that NavList_SelectionChanged interprets.
            /// </summary>
            public string Tag { get; set; } = "";
        }

        /// <summary>
        /// Holds display text prepared once in Fill, plus the source plugin that is handed to the
        /// detail page.
        /// </summary>
        private class Row
        {
            public string TitleLine { get; set; } = "";
            public string DescLine { get; set; } = "";
            public string MetaLine { get; set; } = "";
            /// <summary>
            /// Defaults to an empty plugin so a Row never carries a null Plugin.
            /// </summary>
            public PluginMarketService.MarketPlugin Plugin { get; set; } = new PluginMarketService.MarketPlugin();
        }
    }
}
