/*
 * Applies enchant info for one skill to SkillEnchantState. It drops the selected route detail when
 * the skill changes, replaces Routes, and sets HasInfo.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// EX 包 附魔技能信息。
internal static class ExEnchantSkillInfo
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var en = s.Skills.Enchant;
        int sid = r.ReadD();
        int lv = r.ReadD();
        bool can = r.ReadD() != 0;
        bool done = r.ReadD() != 0;
        int n = r.ReadD();
        // All fields are read before the comparison, so the stale detail is dropped only when the
        // reply is for a different skill.
        if (sid != en.SkillId)
            en.Cur = null;
        en.SkillId = sid;
        en.Level = lv;
        en.CanEnchant = can;
        en.Enchanted = done;
        en.Routes.Clear();
        for (int i = 0; i < n; i++)
            en.Routes.Add(r.ReadD());
        en.HasInfo = true;
        en.RaiseChanged();
    }
}
