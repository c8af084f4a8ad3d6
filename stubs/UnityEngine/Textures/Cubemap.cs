// Stand-in for the Unity engine: a cube texture keeping the pixels of its six faces.
using System;

namespace UnityEngine
{
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = width;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (face == CubemapFace.Unknown) throw new ArgumentException("Invalid cubemap face");
            var f = m_Faces[(int)face];
            if (colors == null || colors.Length < f.Length) throw new ArgumentException("Cubemap.SetPixels: size of data to be filled was larger than the size of data provided");
            Array.Copy(colors, f, f.Length);
        }

        /// <summary>
        /// Uploads nothing in this stub, unlike Unity, which copies the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
