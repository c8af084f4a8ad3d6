/*
 * Replaces both cooldown dictionaries with the server list. End times count forward from receipt
 * using the remaining seconds.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// 服务器 → 客户端 技能冷却。整表替换。
internal static class SkillCoolTime
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int n = r.ReadD();
        var b = s.Skills;
        b.CooldownEnds.Clear();
        b.CooldownTotal.Clear();
        DateTime now = DateTime.UtcNow;
        for (int i = 0; i < n; i++)
        {
            int skill = r.ReadD();
            r.ReadD();
            int total = r.ReadD();
            int remain = r.ReadD();
            b.CooldownEnds[skill] = now.AddSeconds(remain);
            // Total is stored as sent, in the same dictionary where MySkillReuse writes whole
            // seconds.
            b.CooldownTotal[skill] = total;
        }
        b.RaiseCooldowns();
    }
}
