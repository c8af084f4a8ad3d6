/*
 * Records the latest enchant result, mapping any non-zero code to 1, and stamps its receipt time.
 * -1 from construction or Clear means no result yet.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// EX 包 附魔结果。
internal static class ExEnchantSkillResult
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var en = s.Skills.Enchant;
        en.LastResult = r.ReadD() == 0 ? 0 : 1;
        en.ResultTime = DateTime.UtcNow;
        en.RaiseChanged();
    }
}
