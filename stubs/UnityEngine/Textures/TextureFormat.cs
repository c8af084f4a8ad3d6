// Stand-in for the Unity engine: texture formats with the engine's numbers (they round-trip
// through the game's texture cache as ints).
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
    }

    public static class SystemInfo
    {
        /// <summary>True for the uncompressed formats whose pixels this player can read.</summary>
        public static bool SupportsTextureFormat(TextureFormat format) => Texture2D.BytesPerPixel(format) > 0;
    }
}
