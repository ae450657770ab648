namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 搜索结果条目类型
    /// </summary>
    public enum SearchEntryType
    {
        /// <summary>系统工具</summary>
        System,
        /// <summary>已安装应用</summary>
        App,
        /// <summary>协议控制</summary>
        Protocol,
        /// <summary>卸载工具</summary>
        Uninstall
    }
}
