/*
 * Parses a route detail and keeps it as Cur only when its SkillId matches the skill currently
 * shown. A mismatching reply is fully read, then ignored without an event.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// EX 包 附魔详情（费用 / 概率）。
internal static class ExEnchantSkillInfoDetail
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var en = s.Skills.Enchant;
        var d = new SkillEnchantState.Detail { Type = r.ReadD(), SkillId = r.ReadD(), Level = r.ReadD(), Sp = r.ReadD(), Chance = r.ReadD() };
        r.ReadD();
        d.AdenaId = r.ReadD();
        d.Adena = r.ReadD();
        d.BookId = r.ReadD();
        d.BookNeeded = r.ReadD() != 0;
        if (d.SkillId != en.SkillId)
            return;
        en.Cur = d;
        en.RaiseChanged();
    }
}
