namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 插件/应用类型
    /// </summary>
    public static class PluginType
    {
        /// <summary>Lua 脚本插件</summary>
        public const string ScriptLua = "lua";
        /// <summary>JavaScript 脚本插件</summary>
        public const string ScriptJs = "javascript";
        /// <summary>APK 安装包（安卓用）</summary>
        public const string Apk = "apk";
        /// <summary>配置型</summary>
        public const string Config = "config";
        /// <summary>原生插件</summary>
        public const string Native = "native";
        /// <summary>语音指令插件</summary>
        public const string Voice = "voice";
        /// <summary>混合型插件</summary>
        public const string Hybrid = "hybrid";
    }
}
