/*
 * Sends destroy, drop and crystallize requests, each with an object id and a 64-bit count. Drop
 * appends the player's current coordinates and sends nothing while World.Me is null.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

public static class ItemOpsRequests
{
    public const int CrystallizeSkill = 248;

    public static void Destroy(GameSession s, int objId, long count)
    {
        s.Net.Send(new PacketWriter().C(96).D(objId).Q(count).ToArray());
    }

    public static void Drop(GameSession s, int objId, long count)
    {
        var me = s.World.Me;
        if (me == null)
        {
            return;
        }
        s.Net.Send(new PacketWriter().C(23).D(objId).Q(count).D(me.X).D(me.Y).D(me.Z).ToArray());
    }

    public static void Crystallize(GameSession s, int objId, long count)
    {
        s.Net.Send(new PacketWriter().C(47).D(objId).Q(count).ToArray());
    }
}
