/*
 * Replaces the whole buff/debuff list on every packet and then fires BuffsChanged. A negative
 * duration marks the entry Forever and sets End to now. A duration of 120 sets End to 120 seconds
 * after receipt.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// 服务器 → 客户端 异常状态（增益/减益图标，整表替换）。
internal static class AbnormalStatusUpdate
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int n = r.ReadH();
        var sk = s.Skills;
        sk.Buffs.Clear();
        DateTime now = DateTime.UtcNow;
        // Each entry is 10 bytes (int id, short level, int seconds), so a short tail ends the loop
        // instead of over-reading.
        for (int i = 0; i < n && r.Remaining >= 10; i++)
        {
            var b = new SkillState.Buff { Id = r.ReadD(), Level = r.ReadH() };
            int dur = r.ReadD();
            b.Forever = dur < 0;
            b.End = now.AddSeconds(Math.Max(0, dur));
            sk.Buffs.Add(b);
        }
        sk.RaiseBuffs();
    }
}
