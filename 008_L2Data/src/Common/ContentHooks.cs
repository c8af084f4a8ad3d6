using System;

namespace L2.Data.Common
{
    /// <summary>
    /// 资料下载与读档之间的挂钩。没有人接上时：Disk 原样传回路径，Pending 一律 false。
    /// 下载器（002 ContentUpdater）可以把自己的判断接到 DiskHook / PendingHook 上。
    /// </summary>
    public static class ContentHooks
    {
        /// <summary>(root, path) → the path actually used on disk. Null: the path is used as given.</summary>
        public static volatile Func<string, string, string> DiskHook;
        /// <summary>(root, fullPath) → true while the file is listed for download but not here yet; the hook also records the request.</summary>
        public static volatile Func<string, string, bool> PendingHook;

        public static string Disk(string root, string path)
        {
            var h = DiskHook;
            return h != null ? h(root, path) : path;
        }

        public static bool Pending(string root, string fullPath)
        {
            var h = PendingHook;
            return h != null && h(root, fullPath);
        }
    }
}
