namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 支持的平台标识
    /// </summary>
    public static class Platform
    {
        /// <summary>安卓平台</summary>
        public const string Android = "android";
        /// <summary>PC(Windows)平台</summary>
        public const string Windows = "windows";
        /// <summary>鸿蒙平台</summary>
        public const string HarmonyOS = "harmonyos";
    }
}
