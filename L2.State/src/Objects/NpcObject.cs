/*
 * An NPC entry in the world map, adding its NpcId, flags and hand and chest values to WorldObject.
 */
namespace L2.State.Objects;

public sealed class NpcObject : WorldObject
{
    public int NpcId;
    public bool Attackable;
    public bool SpawnedDead;
    public int RHand, LHand, Chest;
}
