namespace L2.State.Target;

using L2.Net.Wire;

/// <summary>Someone's target was dropped. On my own oid — my target was lost.</summary>
internal static class TargetUnselected
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var x = r.ReadD();
        var y = r.ReadD();
        var z = r.ReadD();
        r.ReadD();
        // My target is cleared even when my object is missing from World.All. The object update
        // below still needs the lookup.
        if (s.World.Me != null && id == s.World.Me.ObjectId)
            s.Target.Clear();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        o.TargetId = 0;
        o.X = x; o.Y = y; o.Z = z;
        s.World.RaiseChanged(o);
    }
}
