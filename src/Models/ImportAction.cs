namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 导入动作
    /// </summary>
    public enum ImportAction
    {
        /// <summary>新建应用</summary>
        New,
        /// <summary>已存在，更新</summary>
        Update,
        /// <summary>版本降级</summary>
        Downgrade,
        /// <summary>跳过（版本相同）</summary>
        Skip
    }
}
