/*
 * Collects skill feedback that has no panel of its own. SkillExtraPackets.Register attaches one
 * handler per packet to the session's connection. Each handler updates SkillExtraState or fires an
 * event: a canceled skill id, a launch with its targets, a short buff stamped with receipt time, a
 * shared reuse group, or the basic action list. Changed fires only for the stored data.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Skills;

// 零散技能包：取消成功 / 不经面板的直接施法 / 短 buff 提示 / 公共限制组冷却 / 预设常用行为。
public sealed class SkillExtraState
{
    public event Action<int>? Canceled;
    public event Action<SkillLaunch>? Launched;
    public event Action? Changed;

    internal void RaiseCanceled(int id) => Canceled?.Invoke(id);
    internal void RaiseLaunched(SkillLaunch l) => Launched?.Invoke(l);
    internal void Raise() => Changed?.Invoke();

    // 短 buff
    public int ShortBuffSkill;
    public int ShortBuffLevel;
    public int ShortBuffSeconds;
    public DateTime ShortBuffAt;

    // 公共限制组冷却
    public readonly Dictionary<int, SharedReuse> GroupReuse = new();

    public readonly List<int> BasicActions = new();
}

public sealed class SkillLaunch
{
    public int ObjectId;
    public int SkillId;
    public int Level;
    public int[] Targets = Array.Empty<int>();
}

public sealed class SharedReuse
{
    public int ItemId;
    public int Group;
    public int RemainMs;
    public int TotalMs;
    public DateTime At;
}

internal static class SkillExtraPackets
{
    public static void Register(GameSession s)
    {
        var c = s.Net;
        // The handlers capture this SkillExtraState instance at registration time, so they keep
        // writing to it.
        var x = s.SkillExtra;

        c.Register(0x49, r => { x.RaiseCanceled(r.ReadD()); });

        c.Register(0x54, r =>
        {
            var l = new SkillLaunch { ObjectId = r.ReadD(), SkillId = r.ReadD(), Level = r.ReadD() };
            int n = r.ReadD();
            var tg = new List<int>();
            // The Remaining check stops at the packet end if the count overstates the data, so
            // Targets may be shorter than n.
            for (int i = 0; i < n && r.Remaining >= 4; i++)
                tg.Add(r.ReadD());
            l.Targets = tg.ToArray();
            x.RaiseLaunched(l);
        });

        c.Register(0xFA, r =>
        {
            x.ShortBuffSkill = r.ReadD();
            x.ShortBuffLevel = r.ReadD();
            x.ShortBuffSeconds = r.ReadD();
            x.ShortBuffAt = DateTime.UtcNow;
            x.Raise();
        });

        c.RegisterEx(0x4A, r =>
        {
            var sr = new SharedReuse { ItemId = r.ReadD(), Group = r.ReadD(), RemainMs = r.ReadD(), TotalMs = r.ReadD(), At = DateTime.UtcNow };
            x.GroupReuse[sr.Group] = sr;
            x.Raise();
        });

        c.RegisterEx(0x5F, r =>
        {
            int n = r.ReadD();
            x.BasicActions.Clear();
            for (int i = 0; i < n && r.Remaining >= 4; i++)
                x.BasicActions.Add(r.ReadD());
            x.Raise();
        });
    }
}
