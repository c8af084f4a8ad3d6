/*
 * Records which object another object now targets, along with its reported position. A packet for
 * an object not in the world is read and then dropped.
 */
namespace L2.State.Target;

using L2.Net.Wire;

/// <summary>Someone's target changed.</summary>
internal static class TargetSelected
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var targetId = r.ReadD();
        var x = r.ReadD();
        var y = r.ReadD();
        var z = r.ReadD();
        r.ReadD();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        o.TargetId = targetId;
        o.X = x; o.Y = y; o.Z = z;
        s.World.RaiseChanged(o);
    }
}
