/*
 * Holds one global-search result. Its Type decides the label text, whether the entry can be run
 * directly, and the hint shown beside it.
 */
namespace TeltaVel.Windows.Models
{
    /// <summary>全局搜索结果项</summary>
    public class SearchEntry
    {
        public string Title { get; set; } = "";
        public string Command { get; set; } = "";
        public string Args { get; set; } = "";
        public string Keywords { get; set; } = "";

        /// <summary>来源标记：system / app / protocol / uninstall</summary>
        public string Source { get; set; } = "";

        /// <summary>
        /// Defaults to System, so an entry built without a Type counts as runnable and hints
        /// "回车直达". App and Uninstall entries get the "请先打开" hint with their title instead.
        /// </summary>
        public SearchEntryType Type { get; set; } = SearchEntryType.System;

        /// <summary>显示的类型文字</summary>
        public string TypeText => Type switch
        {
            SearchEntryType.System => "系统",
            SearchEntryType.App => "应用",
            SearchEntryType.Protocol => "协议",
            SearchEntryType.Uninstall => "卸载项",
            _ => "未知"
        };

        /// <summary>能否直接执行</summary>
        public bool CanExecute => Type == SearchEntryType.System || Type == SearchEntryType.Protocol;

        /// <summary>执行提示</summary>
        public string Hint => CanExecute ? "回车直达" : $"请先打开 {Title}";
    }
}
