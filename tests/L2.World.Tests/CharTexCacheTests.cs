/*
 * Tests CharTexCache, which decodes a character texture from PNG bytes and keeps the decoded
 * result on disk as TexCache/<Tag>/<group>/<name>.l2tc under TexCache.Root. It counts Hits and
 * Misses. The test points TexCache.Root at its own folder and restores the old root in Dispose.
 * The counters are static, so the test compares them with values read at its start.
 */
using System;
using System.IO;
using L2.World.Render;
using UnityEngine;
using Xunit;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class CharTexCacheTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly string _rootWas = TexCache.Root;

        public CharTexCacheTests() { Engine.Start(); }

        public void Dispose() { TexCache.Root = _rootWas; _data.Dispose(); }

        static bool Same(byte[] a, string file)
        {
            // An IOException counts as unchanged, so the wait loop below keeps waiting while the
            // file is still being written.
            try { return a.AsSpan().SequenceEqual(File.ReadAllBytes(file)); }
            catch (IOException) { return true; }
        }

        [Fact]
        public void A_decoded_character_texture_is_kept_on_disk_and_reused_until_its_png_changes()
        {
            TexCache.Root = _data.Dir;
            int hits = CharTexCache.Hits, misses = CharTexCache.Misses;
            var png = TestPng.Make(4, 4, 200, 100, 50, 255);

            var a = CharTexCache.Load("人物", "skin_t00", png, 4);
            Assert.Equal(misses + 1, CharTexCache.Misses);
            Assert.Equal(4, a.width);
            Assert.Equal("skin_t00", a.name);
            // anisoLevel comes from the last argument of each call.
            Assert.Equal(4, a.anisoLevel);
            string file = Path.Combine(_data.Dir, "TexCache", TexCache.Tag, "人物", "skin_t00.l2tc");
            // the cache entry is written in the background
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!File.Exists(file) && sw.ElapsedMilliseconds < 3000) System.Threading.Thread.Sleep(5);
            Assert.True(File.Exists(file));

            var b = CharTexCache.Load("人物", "skin_t00", png, 1);
            Assert.Equal(hits + 1, CharTexCache.Hits);
            Assert.Equal(misses + 1, CharTexCache.Misses);
            Assert.Equal(4, b.width);
            // Same name and same bytes make a hit, but anisoLevel still follows this call's 1.
            Assert.Equal(1, b.anisoLevel);

            // same name, other pixels: the stale entry is not used
            var before = File.ReadAllBytes(file);
            var c = CharTexCache.Load("人物", "skin_t00", TestPng.Make(4, 4, 1, 2, 3, 255), 4);
            // The name is the same but the pixels differ, so the stored entry is not used and this
            // counts as a miss.
            Assert.Equal(misses + 2, CharTexCache.Misses);
            // and is replaced by the new pixels (waited for, so nothing is still writing when the folder goes)
            sw.Restart();
            while (sw.ElapsedMilliseconds < 3000 && Same(before, file)) System.Threading.Thread.Sleep(5);
            Assert.False(Same(before, file));

            // Bytes that cannot be decoded, and empty bytes, give null.
            Assert.Null(CharTexCache.Load("人物", "broken", new byte[] { 1, 2, 3 }, 4));
            Assert.Null(CharTexCache.Load("人物", "empty", new byte[0], 4));
        }
    }
}
