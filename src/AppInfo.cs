/*
 * Constant identity strings for the app; Name also prefixes window titles and message box
 * captions, as in the web conversion window.
 */
namespace EldaBex
{
    public static class AppInfo
    {
        public const string Name = "墨月";
        public const string Company = "vellezo";
        public const string FullName = "墨月 · 沉浸式阅读与学习工具";
        public const string Version = "2.2.2";
        public const string DataFormat = "墨月阅读器数据文件，可用记事本查看";
    }
}
