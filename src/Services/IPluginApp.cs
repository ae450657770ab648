namespace TeltaVel.Windows.Services
{
    /// <summary>
    /// 插件可调用的系统能力接口
    /// </summary>
    public interface IPluginApp
    {
        /// <summary>合成并播放语音</summary>
        void speak(string text);
        /// <summary>停止语音播放</summary>
        void stopSpeak();
        /// <summary>播放蜂鸣提示音</summary>
        void beep();
        /// <summary>显示Toast提示</summary>
        void showToast(string text);
        /// <summary>打开URL链接</summary>
        void openUrl(string url);
        /// <summary>读取插件设置项</summary>
        string getSetting(string key, string def);
        /// <summary>保存插件设置项</summary>
        void setSetting(string key, string value);
        /// <summary>读取文件</summary>
        string readFile(string path);
        /// <summary>写入文件</summary>
        void writeFile(string path, string content);
        /// <summary>获取插件数据目录</summary>
        string getPluginDataDir();
        /// <summary>获取当前时间戳（毫秒）</summary>
        long getTimeMillis();
        /// <summary>启动指定应用</summary>
        void openApp(string appId);
    }
}
