/*
 * Exposes one fixed text label for this layer, read without instantiation.
 */
namespace L2.Input
{
    public static class LayerInfo
    {
        /// <summary>
        /// As a const, the value is copied into callers at compile time, so they must be rebuilt
        /// after a change.
        /// </summary>
        public const string Name = "输入层";
    }
}
