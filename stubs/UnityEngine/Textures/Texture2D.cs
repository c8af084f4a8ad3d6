// Stand-in for the Unity engine: a CPU texture. Pixels are kept as bytes of the texture's format
// (row 0 at the bottom, as in the engine) and can always be read back.
using System;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        TextureFormat m_Format;
        int m_MipCount;
        bool m_MipChain;
        Color32[] m_Pixels;   // level 0, for the formats BytesPerPixel knows
        byte[] m_Raw;         // the data of any other format, kept as given

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain ? -1 : 1, false) { }
        /// <summary>
        /// linear is passed on but ignored here, where Unity uses it to mark the data as linear
        /// rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        /// <summary>mipCount -1 means the full chain.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive");
            m_MipChain = mipCount != 1;
            Reset(width, height, textureFormat, mipCount);
        }

        void Reset(int w, int h, TextureFormat f, int mipCount)
        {
            m_Width = w; m_Height = h; m_Format = f;
            int full = FullChain(w, h);
            m_MipCount = mipCount < 0 ? full : Math.Max(1, Math.Min(mipCount, full));
            m_Pixels = BytesPerPixel(f) > 0 ? new Color32[w * h] : null;
            m_Raw = null;
        }

        static int FullChain(int w, int h) { int n = 1; while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; } return n; }

        static Texture2D s_white;
        /// <summary>A 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < s_white.m_Pixels.Length; i++) s_white.m_Pixels[i] = new Color32(255, 255, 255, 255);
                return s_white;
            }
        }

        public TextureFormat format => m_Format;
        /// <summary>
        /// Always true in this stub; in Unity a texture can be unreadable, for instance after Apply
        /// with makeNoLongerReadable.
        /// </summary>
        public bool isReadable => true;
        public override int mipmapCount => m_MipCount;

        /// <summary>Bytes per pixel of the formats whose pixels are kept; 0 for any other.</summary>
        internal static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: return 4;
                default: return 0;
            }
        }

        Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null) throw new ArgumentException("Texture2D: the pixels of format " + m_Format + " cannot be read");
                return m_Pixels;
            }
        }

        /// <summary>What the format keeps of a colour.</summary>
        Color32 Quantize(Color32 c)
        {
            switch (m_Format)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, c.a);
                case TextureFormat.RGB24: return new Color32(c.r, c.g, c.b, 255);
                default: return c;
            }
        }

        static Color32 ToColor32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        /// <summary>
        /// Uploads nothing and builds no mips in this stub, where Unity copies the pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>No GPU: the texture stays in its uncompressed format.</summary>
        public void Compress(bool highQuality) { }

        public void SetPixel(int x, int y, Color color)
        {
            var px = Pixels;
            // Out-of-range coordinates are dropped here, where Unity clamps or repeats them by the
            // wrap mode.
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            px[y * m_Width + x] = Quantize(ToColor32(color));
        }

        /// <summary>Level 0 from the bottom-left, row by row.</summary>
        public Color[] GetPixels()
        {
            var px = Pixels;
            var r = new Color[px.Length];
            for (int i = 0; i < px.Length; i++) r[i] = ToColor(px[i]);
            return r;
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            var px = Pixels;
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
            for (int i = 0; i < px.Length; i++) px[i] = Quantize(ToColor32(colors[i]));
        }

        public void SetPixels32(Color32[] colors)
        {
            var px = Pixels;
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            for (int i = 0; i < px.Length; i++) px[i] = Quantize(colors[i]);
        }

        /// <summary>Nothing is rendered, so the source reads as cleared: transparent black for a render texture, opaque black for the screen.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var px = Pixels;
            var fill = RenderTexture.active != null ? new Color32(0, 0, 0, 0) : new Color32(0, 0, 0, 255);
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < m_Width && ty < m_Height) px[ty * m_Width + tx] = Quantize(fill);
                }
        }

        /// <summary>The bytes of every mip level in the texture's format, level 0 first.</summary>
        public byte[] GetRawTextureData()
        {
            if (m_Pixels == null) return m_Raw != null ? (byte[])m_Raw.Clone() : new byte[0];
            int bpp = BytesPerPixel(m_Format);
            var bytes = new byte[ChainBytes(bpp)];
            Color32[] level = m_Pixels; int w = m_Width, h = m_Height, at = 0;
            for (int m = 0; m < m_MipCount; m++)
            {
                for (int i = 0; i < level.Length; i++, at += bpp) Encode(level[i], bytes, at);
                // Lower levels are box-filtered from level 0 on each call, so they follow pixel
                // changes without the Apply that Unity needs for its mips.
                if (m + 1 < m_MipCount) level = Half(level, ref w, ref h);
            }
            return bytes;
        }

        /// <summary>Takes level 0 from the bytes; the data must cover the whole mip chain.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int bpp = BytesPerPixel(m_Format);
            if (bpp == 0) { m_Raw = (byte[])data.Clone(); return; }
            if (data.Length < ChainBytes(bpp)) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Decode(data, i * bpp);
        }

        int ChainBytes(int bpp)
        {
            int n = 0, w = m_Width, h = m_Height;
            for (int m = 0; m < m_MipCount; m++) { n += w * h * bpp; w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
            return n;
        }

        static Color32[] Half(Color32[] src, ref int w, ref int h)
        {
            int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
            var dst = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sx = Math.Min(x * 2 + dx, w - 1), sy = Math.Min(y * 2 + dy, h - 1);
                            var c = src[sy * w + sx]; r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                    dst[y * nw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                }
            w = nw; h = nh;
            return dst;
        }

        void Encode(Color32 c, byte[] b, int at)
        {
            switch (m_Format)
            {
                case TextureFormat.Alpha8: b[at] = c.a; break;
                case TextureFormat.RGB24: b[at] = c.r; b[at + 1] = c.g; b[at + 2] = c.b; break;
                case TextureFormat.RGBA32: b[at] = c.r; b[at + 1] = c.g; b[at + 2] = c.b; b[at + 3] = c.a; break;
            }
        }

        Color32 Decode(byte[] b, int at)
        {
            switch (m_Format)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, b[at]);
                case TextureFormat.RGB24: return new Color32(b[at], b[at + 1], b[at + 2], 255);
                default: return new Color32(b[at], b[at + 1], b[at + 2], b[at + 3]);
            }
        }

        /// <summary>Replaces size, format and pixels with a decoded image (rows bottom first); the mip setting stays.</summary>
        internal void SetImage(int w, int h, TextureFormat f, Color32[] pixels)
        {
            Reset(w, h, f, m_MipChain ? -1 : 1);
            Array.Copy(pixels, m_Pixels, m_Pixels.Length);
        }
    }
}
