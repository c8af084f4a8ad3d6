/*
 * Exposes one compile-time name constant and holds no state.
 */
namespace L2.World
{
    public static class LayerInfo
    {
        /// <summary>
        /// As a const, callers in other assemblies keep the old value until they are recompiled.
        /// </summary>
        public const string Name = "世界层";
    }
}
