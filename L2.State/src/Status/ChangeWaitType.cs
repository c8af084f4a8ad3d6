/*
 * Applies a sit, stand or fake-death change to a known object. Action 0 marks sitting, 2 marks
 * fake death, any other value clears both, and the position is updated.
 */
namespace L2.State.Status;

using L2.Net.Wire;

/// <summary>«Sit/Stand/Fake Death».</summary>
internal static class ChangeWaitType
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var action = r.ReadD();
        var x = r.ReadD();
        var y = r.ReadD();
        var z = r.ReadD();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        o.Sitting = action == 0;
        o.FakeDeath = action == 2;
        // Any non-zero action drops the object from SittingOn, since Sitting is now false.
        if (action != 0)
            s.WorldExtra.SittingOn.Remove(id);
        o.X = x; o.Y = y; o.Z = z;
        s.World.RaiseChanged(o);
    }
}
