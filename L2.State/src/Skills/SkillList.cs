/*
 * Replaces the skill list from a server packet and fires Changed. SkillState also gathers casts,
 * cooldowns, buffs and enchant state, and each has its own event so listeners can subscribe to
 * just one kind. Cooldown queries read the end times written by SkillCoolTime and MySkillReuse.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

internal static class SkillList
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int n = r.ReadD();
        var sk = s.Skills;
        sk.Skills.Clear();
        for (int i = 0; i < n; i++)
        {
            // The wire order is passive, level, id, then the disabled and enchanted flags as one
            // byte each. The object initializer evaluates in that same order.
            sk.Skills.Add(new SkillEntry
            {
                Passive = r.ReadD() != 0,
                Level = r.ReadD(),
                Id = r.ReadD(),
                Disabled = r.ReadC() != 0,
                Enchanted = r.ReadC() != 0
            });
        }
        sk.RaiseChanged();
    }
}

public sealed class SkillEntry
{
    public int Id;
    public int Level;
    public bool Passive;
    public bool Disabled;
    public bool Enchanted;

    public override string ToString() =>
        $"技能{Id} Lv{Level}{(Passive ? "（被动）" : "")}{(Disabled ? "（不能用）" : "")}";
}

public sealed class CastInfo
{
    public int CasterId; public int TargetId;
    public int SkillId; public int Level; public int HitTimeMs; public int ReuseMs;
    public int CasterX, CasterY, CasterZ;
    public int TargetX, TargetY, TargetZ;
}

public sealed class SkillState
{
    public event Action<CastInfo>? Cast;
    internal void RaiseCast(CastInfo c) => Cast?.Invoke(c);
    public event Action? Changed;
    public event Action? CooldownsChanged;
    internal void RaiseBuffs() => BuffsChanged?.Invoke();

    public readonly List<SkillEntry> Skills = new();
    public readonly SkillEnchantState Enchant = new();
    public readonly Dictionary<int, DateTime> CooldownEnds = new();
    public readonly Dictionary<int, int> CooldownTotal = new();

    public readonly List<Buff> Buffs = new();
    public event Action? BuffsChanged;

    public sealed class Buff
    {
        public int Id;
        public int Level;
        public DateTime End;
        public bool Forever;
    }

    /// <summary>
    /// This is a linear scan that returns the first match, or null if the skill is unknown.
    /// </summary>
    public SkillEntry? Find(int id)
    {
        foreach (var s in Skills)
            if (s.Id == id) return s;
        return null;
    }

    /// <summary>
    /// Returns the remaining seconds, clamped at 0. An end time 1.5 s ahead gives 1.5. An unknown
    /// skill or an end time already past gives 0.
    /// </summary>
    public double CooldownLeft(int id)
    {
        if (!CooldownEnds.TryGetValue(id, out var end))
            return 0;
        return Math.Max(0, (end - DateTime.UtcNow).TotalSeconds);
    }

    internal void RaiseChanged() => Changed?.Invoke();
    internal void RaiseCooldowns() => CooldownsChanged?.Invoke();
}
