/*
 * Records a cooldown for the player's own casts using this cast's reuse time. Casts by other
 * objects and casts with no reuse are ignored.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// 自己施技能后按这次的 reuse 再记一份冷却条。
internal static class MySkillReuse
{
    public static void FromCast(GameSession s, CastInfo c)
    {
        var me = s.World.Me;
        if (me == null || c.CasterId != me.ObjectId || c.ReuseMs <= 0)
            return;
        var cd = s.Skills;
        cd.CooldownEnds[c.SkillId] = DateTime.UtcNow.AddMilliseconds(c.ReuseMs);
        // The total is in whole seconds, rounded up: 2500 ms gives 3 and 300 ms gives 1.
        cd.CooldownTotal[c.SkillId] = Math.Max(1, (int)Math.Ceiling(c.ReuseMs / 1000d));
        cd.RaiseCooldowns();
    }
}
