using System;
using System.IO;
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>
    /// 人物/装备贴图：PNG 解过一次就把解好的像素存进 TexCache 的磁盘快取，下次直接载，不再解 PNG。
    /// 快取档在 {TexCache.Root}/TexCache/{Tag}/{group}/{name}.l2tc，以 PNG 的长度和内容杂凑对版；
    /// TexCache.Root 没设时只解不存。只在主线程用（要建 Texture2D）。
    /// </summary>
    public static class CharTexCache
    {
        /// <summary>命中磁盘快取 / 当场解 PNG 的次数。</summary>
        public static int Hits, Misses;

        /// <summary>
        /// Returns a new Texture2D named name, or null when png is empty or does not decode.
        /// aniso is the anisotropic filtering level. The caller owns (and pools) the texture.
        /// </summary>
        public static Texture2D Load(string group, string name, byte[] png, int aniso)
        {
            if (png == null || png.Length == 0) return null;
            string path = TexCache.Root != null
                ? Path.Combine(TexCache.Root, "TexCache", TexCache.Tag, group, name + ".l2tc") : null;
            // 内存里的 PNG 没有修改时间：用内容杂凑顶替，内容变了快取就不认
            long stamp = Stamp(png);
            Texture2D tex = null;
            var ch = path != null ? TexCache.TryRead(path, png.Length, stamp) : null;
            if (ch != null && SystemInfo.SupportsTextureFormat((TextureFormat)ch.Format))
            {
                try
                {
                    tex = new Texture2D(ch.W, ch.H, (TextureFormat)ch.Format, ch.Mips, false) { name = name };
                    tex.LoadRawTextureData(ch.Data);
                    tex.Apply(false, true);
                    Hits++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[人物贴图缓存] " + path + " 读不了，改解 PNG：" + e.Message);
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                    tex = null;
                }
            }
            if (tex == null)
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                if (!tex.LoadImage(png)) { UnityEngine.Object.Destroy(tex); return null; }
                Misses++;
                if (path != null && TexCache.WriteAtRuntime)
                {
                    if (TexCache.CompressBeforeWrite && tex.width % 4 == 0 && tex.height % 4 == 0) tex.Compress(false);
                    // Taken before Apply(false, true), after which the pixels are no longer readable.
                    byte[] raw = tex.GetRawTextureData();
                    int w = tex.width, h = tex.height, fmt = (int)tex.format, mips = tex.mipmapCount;
                    long len = png.Length;
                    System.Threading.Tasks.Task.Run(() => TexCache.Write(path, len, stamp, w, h, fmt, mips, raw));
                }
                tex.Apply(false, true);
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = aniso;
            return tex;
        }

        /// <summary>64-bit FNV-1a of the bytes.</summary>
        static long Stamp(byte[] b)
        {
            ulong h = 14695981039346656037UL;
            foreach (byte x in b) { h ^= x; h *= 1099511628211UL; }
            return (long)h;
        }
    }
}
