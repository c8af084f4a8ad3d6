/*
 * Sends target packets. Select includes the player's current coordinates and a shift flag byte,
 * and sends nothing while the player's object is unknown.
 */
namespace L2.State.Target;

using L2.Net.Wire;

public static class TargetRequests
{
    public static void Select(GameSession s, int objectId, bool shift = false)
    {
        var me = s.World.Me;
        if (me == null) return;
        s.Net.Send(new PacketWriter()
            .C(0x1F).D(objectId).D(me.X).D(me.Y).D(me.Z)
            .C(shift ? 1 : 0)
            .ToArray());
    }

    public static void Cancel(GameSession s)
    {
        s.Net.Send(new PacketWriter().C(0x48).H(0).ToArray());
    }
}
