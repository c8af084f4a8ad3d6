/*
 * Holds the display name of the game state layer as a constant.
 */
namespace L2.State;

/// <summary>游戏状态层</summary>
public static class LayerInfo
{
    public const string Name = "游戏状态层";
}
