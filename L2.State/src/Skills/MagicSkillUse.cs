/*
 * Handles a cast-start packet. It builds a CastInfo, snaps the known caster to the cast position,
 * and then hands off to MySkillReuse.FromCast and the Cast event, in that order.
 */
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Skills;

// 法术开始。
internal static class MagicSkillUse
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var c = new CastInfo
        {
            CasterId = r.ReadD(), TargetId = r.ReadD(),
            SkillId = r.ReadD(), Level = r.ReadD(), HitTimeMs = r.ReadD(), ReuseMs = r.ReadD()
        };
        c.CasterX = r.ReadD(); c.CasterY = r.ReadD(); c.CasterZ = r.ReadD();
        r.ReadH();
        // A non-zero second short means three extra ints follow, and they are skipped.
        if (r.ReadH() != 0)
        {
            r.ReadD();
            r.ReadD();
            r.ReadD();
        }
        // Packets without the 12-byte target position use the caster's own position as the target.
        if (r.Remaining >= 12)
        {
            c.TargetX = r.ReadD(); c.TargetY = r.ReadD(); c.TargetZ = r.ReadD();
        }
        else
        {
            c.TargetX = c.CasterX; c.TargetY = c.CasterY; c.TargetZ = c.CasterZ;
        }
        if (s.World.All.TryGetValue(c.CasterId, out var o))
        {
            // The destination is set equal to the position and MoveSeq is bumped, so any movement
            // in progress ends at the cast point.
            o.X = o.DestX = c.CasterX; o.Y = o.DestY = c.CasterY; o.Z = o.DestZ = c.CasterZ;
            o.TargetId = c.TargetId;
            o.Moving = false; o.MoveSeq++; o.LastMoveKind = "Cast";
        }
        MySkillReuse.FromCast(s, c);
        s.Skills.RaiseCast(c);
    }
}
