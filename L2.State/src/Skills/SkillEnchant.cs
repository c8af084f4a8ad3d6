/*
 * Holds enchant-panel state and sends enchant requests. Both SkillEnchantRequests and the Ex
 * handlers write to the same SkillEnchantState and fire Changed. Every request is a 0xD0 packet
 * with a 16-bit sub-opcode followed by ints.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

// 附魔技能状态：当前技能与等级、可学路线、选定路线的详情与最近一次结果。
public sealed class SkillEnchantState
{
    public event Action? Changed;

    internal void RaiseChanged() => Changed?.Invoke();

    public int SkillId;
    public int Level;
    public bool CanEnchant;
    public bool Enchanted;   // 已经学了这个附魔分支
    public readonly List<int> Routes = new(); // 可学的附魔路线
    public bool HasInfo;

    public Detail? Cur;      // 当前选定路线的详情
    /// <summary>
    /// -1 means no result yet. ExEnchantSkillResult stores only 0 or 1.
    /// </summary>
    public int LastResult = -1;
    public DateTime ResultTime;

    public sealed class Detail
    {
        public int Type;
        public int SkillId;
        public int Level;
        public int Sp;
        public int Chance;
        public int AdenaId;
        public int Adena;
        public int BookId;
        public bool BookNeeded;
    }

    /// <summary>
    /// CanEnchant, Enchanted and ResultTime are left unchanged.
    /// </summary>
    public void Clear()
    {
        SkillId = 0; Level = 0; Routes.Clear();
        HasInfo = false; Cur = null; LastResult = -1;
        RaiseChanged();
    }
}

public static class SkillEnchantRequests
{
    private static void Two(GameSession s, int sub, int id, int lv)
        => s.Net.Send(new PacketWriter().C(0xD0).H(sub).D(id).D(lv).ToArray());

    public static void Info(GameSession s, int skillId, int level)
    {
        // 换技能时先清掉旧路线，免得新信息到达前点到旧面板
        var en = s.Skills.Enchant;
        // Resetting before the reply and raising Changed at once keeps the panel from showing the
        // old skill's routes. ExEnchantSkillInfo later fills Routes and HasInfo.
        if (en.SkillId != skillId)
        {
            en.Routes.Clear();
            en.Cur = null;
            en.HasInfo = false;
            en.LastResult = -1;
        }
        en.SkillId = skillId;
        en.Level = level;
        en.RaiseChanged();
        Two(s, 0x0E, skillId, level);
    }

    /// <summary>
    /// Unlike Two, this request sends the route type before the skill id and level.
    /// </summary>
    public static void Detail(GameSession s, int type, int skillId, int level)
        => s.Net.Send(new PacketWriter().C(0xD0).H(0x46).D(type).D(skillId).D(level).ToArray());

    public static void Enchant(GameSession s, int skillId, int level) => Two(s, 0x0F, skillId, level);
    public static void EnchantSafe(GameSession s, int skillId, int level) => Two(s, 0x32, skillId, level);
    public static void Untrain(GameSession s, int skillId, int level) => Two(s, 0x33, skillId, level);
    public static void RouteChange(GameSession s, int skillId, int level) => Two(s, 0x34, skillId, level);
}
