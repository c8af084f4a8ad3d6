/*
 * Reads the header int and count, then steps over each pair of ints. Nothing is stored and no
 * event fires.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// EX 包 可学习列表。
internal static class ExEnchantSkillList
{
    public static void Handle(PacketReader r, GameSession s)
    {
        r.ReadD();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            r.ReadD();
            r.ReadD();
        }
    }
}
