using System;

namespace L2.Data.Common
{
    /// <summary>
    /// 资料下载与读档之间的挂钩：Disk 原样传回路径；Pending 没有人接上时一律 false。
    /// 下载器（002 ContentUpdater）由 GameScreen 接到 PendingHook 上。
    /// </summary>
    public static class ContentHooks
    {
        /// <summary>(root, fullPath) → true while the file is listed for download but not here yet; the hook also records the request.</summary>
        public static volatile Func<string, string, bool> PendingHook;

        public static string Disk(string root, string path) => path;

        public static bool Pending(string root, string fullPath)
        {
            var h = PendingHook;
            return h != null && h(root, fullPath);
        }
    }
}
