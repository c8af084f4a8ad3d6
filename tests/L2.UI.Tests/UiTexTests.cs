/*
 * Tests for UiTex texture lookup over a temporary ClientData folder. TempClientData creates UI/
 * and system/ under a fresh temp directory, points UiTex.Dir and UiTex.SystemDir at them and calls
 * Reset. Its Dispose clears both paths, resets again and deletes the folder, so each test holds it
 * in a using. Png writes real PNG files byte by byte, so a test chooses the size and which pixels
 * are opaque. The tests cover Package.Name versus bare names, cached hits and misses, item icons
 * found by id through system/itemicon.tsv, and opaque bounds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using L2.UI.Common;
using UnityEngine;
using Xunit;

namespace L2.UI.Tests
{
    /// <summary>A ClientData folder in a temp dir: UI/ and system/, cleaned up after.</summary>
    internal sealed class TempClientData : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart from any other or any leftover
        /// one.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "l2ui-" + Guid.NewGuid().ToString("N"));
        public string Ui => Path.Combine(Root, "UI");
        public string Sys => Path.Combine(Root, "system");

        public TempClientData()
        {
            Directory.CreateDirectory(Ui); Directory.CreateDirectory(Sys);
            // Reset runs after the paths change, so nothing found or missed under earlier folders
            // is reused.
            UiTex.Dir = Ui; UiTex.SystemDir = Sys; UiTex.Reset();
        }

        public void Write(string rel, string text)
        {
            string p = Path.Combine(Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text, Encoding.UTF8);
        }

        /// <summary>A w×h RGBA PNG, transparent except the given rect (x, y from the top).</summary>
        public void Png(string rel, int w, int h, int ox, int oy, int ow, int oh)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                // Each PNG scanline begins with a filter-type byte, and 0 means the row's bytes
                // are stored as they are.
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    bool on = x >= ox && x < ox + ow && y >= oy && y < oy + oh;
                    // Every pixel has the same colour. Only alpha differs: 255 inside the given
                    // rect and 0 outside it.
                    raw.Write(new byte[] { 200, 100, 50, (byte)(on ? 255 : 0) }, 0, 4);
                }
            }
            var z = new MemoryStream();
            // leaveOpen is true so z stays readable after the zlib stream is disposed, which
            // flushes the compressed data into it.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            // After the big-endian width and height come bit depth 8, colour type 6 (RGBA), and
            // zero compression, filter and interlace.
            Be(ihdr, w); Be(ihdr, h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            string p = Path.Combine(Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, png.ToArray());
        }

        /// <summary>
        /// PNG stores 32-bit numbers big-endian, most significant byte first.
        /// </summary>
        static void Be(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        /// <summary>
        /// A chunk is its data length, then its type and data, then a CRC of the type and data
        /// only.
        /// </summary>
        static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, data.Length);
            var td = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(td, 0); data.CopyTo(td, 4);
            s.Write(td, 0, td.Length);
            // This is bitwise CRC-32 with the reflected polynomial 0xEDB88320. It starts from all
            // ones and is inverted at the end.
            uint c = 0xFFFFFFFF;
            foreach (byte b in td)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            // The int cast keeps all 32 bits of the CRC for Be.
            Be(s, (int)~c);
        }

        public void Dispose()
        {
            // The paths are cleared and the caches reset before the folder goes, so no later test
            // sees textures from it.
            UiTex.Dir = ""; UiTex.SystemDir = ""; UiTex.Reset();
            Directory.Delete(Root, true);
        }
    }

    public class UiTexTests
    {
        [Fact]
        public void PackageName_IsTheFileInThatPackagesFolder_BareNameAnyFolder()
        {
            using var d = new TempClientData();
            d.Png("UI/Frames/Frame_Left.png", 6, 4, 0, 0, 6, 4);
            d.Png("UI/Windows/Windows_DF_Small_Vertical_Bg.png", 3, 5, 0, 0, 3, 5);
            Texture2D t = UiTex.Get("Frames.Frame_Left");
            Assert.Equal((6, 4), (t.width, t.height));
            // Assert.Same shows that the second lookup returns the cached object and does not load
            // the file again.
            Assert.Same(t, UiTex.Get("Frames.Frame_Left"));
            // A bare name is found in whichever folder holds it.
            Assert.Equal(5, UiTex.Get("Windows_DF_Small_Vertical_Bg").height);
            // A package prefix limits the search to that folder, and Frame_Left is not in Windows.
            Assert.Null(UiTex.Get("Windows.Frame_Left"));
        }

        [Fact]
        public void Miss_StaysAMissUntilReset()
        {
            using var d = new TempClientData();
            Assert.Null(UiTex.Get("Icon.etc_gift_box_i00"));
            d.Png("UI/Icon/etc_gift_box_i00.png", 2, 2, 0, 0, 2, 2);
            // The first miss is remembered, so a file added afterwards stays unseen until Reset.
            Assert.Null(UiTex.Get("Icon.etc_gift_box_i00"));
            UiTex.Reset();
            Assert.NotNull(UiTex.Get("Icon.etc_gift_box_i00"));
        }

        [Fact]
        public void ItemIcon_ComesFromTheSystemTable()
        {
            using var d = new TempClientData();
            d.Png("UI/Icon/weapon_sword_i00.png", 4, 4, 0, 0, 4, 4);
            // The # line is skipped. Id 57 maps to a file that is missing, and 58 is not listed,
            // so both give null.
            d.Write("system/itemicon.tsv", "# id\ticon\n1864\tIcon.weapon_sword_i00\n57\tIcon.no_such_file\n");
            Assert.Equal(4, UiTex.ItemIcon(1864).width);
            Assert.Null(UiTex.ItemIcon(57));
            Assert.Null(UiTex.ItemIcon(58));
        }

        [Fact]
        public void Opaque_IsCountedFromTheTop()
        {
            using var d = new TempClientData();
            d.Png("UI/Button/Button_DF.png", 6, 4, 2, 0, 3, 2);
            d.Png("UI/Button/Empty.png", 2, 2, 0, 0, 0, 0);
            // Columns 2 to 4 and rows 0 to 1, counted from the top, are opaque, which gives
            // Rect(2, 0, 3, 2).
            Assert.Equal(new Rect(2, 0, 3, 2), UiTex.Opaque(UiTex.Get("Button.Button_DF")));
            // With a size of 0 every pixel is transparent, and the bounds are Rect.zero.
            Assert.Equal(Rect.zero, UiTex.Opaque(UiTex.Get("Button.Empty")));
        }
    }
}
