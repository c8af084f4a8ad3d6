// RequestMoveToLocation 0x0F / ValidateLocation 0x59.
using L2.Net.Wire;

namespace L2.State.Movement;

public static class MoveRequests
{
    /// <summary>RequestMoveToLocation (0x0F): the origin is where the player stands.</summary>
    public static void MoveTo(GameSession s, int x, int y, int z)
    {
        var me = s.World.Me; if (me == null) return;
        // Wire order is destination, then origin, then a constant 1, and MoveFrom keeps the same
        // order. Nothing is sent until Me is set.
        s.Net.Send(new PacketWriter().C(0x0F).D(x).D(y).D(z).D(me.X).D(me.Y).D(me.Z).D(1).ToArray());
    }

    /// <summary>RequestMoveToLocation (0x0F) with the origin placed on the wire as the caller asks.</summary>
    public static void MoveFrom(GameSession s, int fx, int fy, int fz, int x, int y, int z) =>
        s.Net.Send(new PacketWriter().C(0x0F).D(x).D(y).D(z).D(fx).D(fy).D(fz).D(1).ToArray());

    /// <summary>ValidateLocation (0x59).</summary>
    public static void Validate(GameSession s, int x, int y, int z, int heading) =>
        s.Net.Send(new PacketWriter().C(0x59).D(x).D(y).D(z).D(heading).D(0).ToArray());
}
