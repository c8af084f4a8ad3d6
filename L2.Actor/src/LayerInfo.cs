/*
 * Holds the actor layer's name as a single constant.
 */
namespace L2.Actor
{
    /// <summary>角色层的名字。</summary>
    public static class LayerInfo
    {
        public const string Name = "角色层";
    }
}
