/*
 * Stores texture data in a binary file under a per-platform tag folder. It reads the file back
 * only when the magic, version, source length and source timestamp in its header all match the
 * values the caller passes. Write fills a .tmp file first and then moves it over the target, so a
 * half-written file never takes the cache path. Read and write failures are swallowed and count as
 * a cache miss.
 */
using System;
using System.IO;
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>
    /// 贴图的磁盘快取。原档的长度或修改时间对不上就不读。
    ///
    /// 格式：
    /// [0]  魔数
    /// [4]  版本
    /// [8]  原文件长度
    /// [16] 原文件修改时间
    /// [24] 宽、高、Unity TextureFormat、总 mip 数
    /// [40] 资料长度，紧跟着就是资料
    /// </summary>
    public static class TexCache
    {
        const int Magic = 0x4354_3249;
        const int Version = 1;
        public static string Root;

        public sealed class Entry
        {
            public int W, H, Format, Mips;
            public byte[] Data;
        }
        static string _tag;
        /// <summary>
        /// Computed once: etc2 on mobile and rgba elsewhere, so each platform keeps its own cache
        /// folder.
        /// </summary>
        public static string Tag => _tag != null ? _tag : _tag = Application.isMobilePlatform ? "etc2" : "rgba";

        public static bool WriteAtRuntime => true;
        /// <summary>
        /// True only when Tag is etc2.
        /// </summary>
        public static bool CompressBeforeWrite => Tag == "etc2";

        public static string PathFor(string clientData, string modelFile, int image, string tag)
        {
            // Example: modelFile "a\b.glb", image 2 and tag rgba give
            // clientData/TexCache/rgba/a/b#2.l2tc. A dot at index 0 is kept, so ".x" stays whole.
            string path = modelFile.Replace('\\', '/');
            int dot = path.LastIndexOf('.');
            if (dot > 0) path = path.Substring(0, dot);
            return Path.Combine(clientData, "TexCache", tag, path + "#" + image + ".l2tc");
        }

        public static Entry TryRead(string path, long srcLen, long srcTicks)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    if (r.ReadInt32() != Magic || r.ReadInt32() != Version) return null;
                    // A different length or timestamp means the source file changed, so the entry
                    // is stale.
                    if (r.ReadInt64() != srcLen || r.ReadInt64() != srcTicks) return null;
                    Entry e = new Entry { W = r.ReadInt32(), H = r.ReadInt32(), Format = r.ReadInt32(), Mips = r.ReadInt32() };
                    int n = r.ReadInt32();
                    // A non-positive data length, width or height counts as invalid.
                    if (n <= 0 || e.W <= 0 || e.H <= 0) return null;
                    e.Data = r.ReadBytes(n);
                    // A short read means a truncated file, treated as a miss.
                    return e.Data.Length == n ? e : null;
                }
            }
            catch
            {
                // 档案撕破了／磁盘满了——就当没这个快取
                return null;
            }
        }

        public static void Write(string path, long srcLen, long srcTicks, int w, int h, int format, int mips, byte[] data)
        {
            try
            {
                // Model paths can contain folders, so they are created under the tag folder.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                using (BinaryWriter wr = new BinaryWriter(File.Create(tmp)))
                {
                    wr.Write(Magic); wr.Write(Version);
                    wr.Write(srcLen); wr.Write(srcTicks);
                    wr.Write(w); wr.Write(h); wr.Write(format); wr.Write(mips);
                    wr.Write(data.Length); wr.Write(data);
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);   // 写到一半没写完就不算 entry
            }
            catch (Exception ex)
            {
                // 写不进去不算错——下回再解一次就是了
                Debug.LogWarning("[贴图缓存] 存不了 " + path + "：" + ex.Message);
            }
        }
    }
}
