/*
 * Holds what GM inspection windows show about another character: the character, clan, skills,
 * quests, items, warehouse and dyes. Register attaches one handler per opcode. Each handler fills
 * its own section of GmViewState and calls Open with a window label, which raises Changed and then
 * WindowOpened. The 0x93 handler only sets Hidden and raises Changed. List sections are cleared
 * before reading, and each loop also stops when fewer bytes remain than one entry needs, so a
 * short payload yields a partial list. A packet for one section leaves the other sections as they
 * were.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Gm;

/// <summary>GM 查看他人状态窗口携带的数据（角色 / 血盟 / 技能 / 任务 / 仓库 / 纹样）。</summary>
public sealed class GmClanMember
{
    public string Name = "";
    public int Level;
    public int ClassId;
    public int Sex;
    public int Race;
    public int OnlineId;
    public bool HasSponsor;
}

public sealed class GmSkill
{
    public bool Passive;
    public bool Disabled;
    public bool Enchantable;
    public int Level;
    public int SkillId;
}

public sealed class GmViewState
{
    /// <summary>管理员隐身状态。</summary>
    public bool Hidden;

    // 角色
    public string CharName = "";
    public int CharObjectId;
    public int CharLevel;
    public int CharClass;
    public int CharRace;
    public int CharX, CharY, CharZ;
    public long CharExp;
    /// <summary>
    /// Every byte after the experience value, kept undecoded.
    /// </summary>
    public byte[] CharRaw = Array.Empty<byte>();

    // 血盟
    public string PledgeOwner = "";
    public int PledgeId;
    public string PledgeName = "";
    public string PledgeLeader = "";
    public int PledgeLevel;
    public int PledgeCastle, PledgeHall, PledgeFort;
    public int PledgeRank, PledgeRep, PledgeAllyId;
    public string PledgeAlly = "";
    /// <summary>
    /// Rebuilt by each 0x96 packet; the same list instance is kept.
    /// </summary>
    public readonly List<GmClanMember> PledgeMembers = new();

    // 技能
    public string SkillOwner = "";
    public readonly List<GmSkill> Skills = new();

    // 任务状态
    public string QuestOwner = "";
    /// <summary>
    /// Pairs of quest id and an int value, in packet order.
    /// </summary>
    public readonly List<(int Id, int Value)> Quests = new();

    // 物品 / 仓库
    public string ItemOwner = "";
    public int ItemLimit;
    public readonly List<InventoryItem> ItemList = new();
    public string WhOwner = "";
    public long WhAdena;
    public readonly List<InventoryItem> WhList = new();

    // 纹样
    public int[] HennaStats = new int[6];
    public readonly List<int> Hennas = new();

    public event Action? Changed;
    public event Action<string>? WindowOpened;

    /// <summary>
    /// Changed fires before WindowOpened, so a WindowOpened handler sees the freshly filled fields.
    /// </summary>
    internal void Open(string window) { Changed?.Invoke(); WindowOpened?.Invoke(window); }
    internal void Raise() => Changed?.Invoke();
}

internal static class GmViewPackets
{
    public static void Register(GameSession s)
    {
        var net = s.Net;
        GmViewState g = s.GmView;

        net.Register(0x93, r => { g.Hidden = r.ReadD() != 0; g.Raise(); });

        net.Register(0x95, r =>
        {
            // The fourth int is skipped between the coordinates and the object id.
            g.CharX = r.ReadD(); g.CharY = r.ReadD(); g.CharZ = r.ReadD(); r.ReadD();
            g.CharObjectId = r.ReadD();
            g.CharName = r.ReadS();
            g.CharRace = r.ReadD(); r.ReadD();
            g.CharClass = r.ReadD();
            g.CharLevel = r.ReadD();
            g.CharExp = r.ReadQ();
            // Takes all remaining bytes, which leaves the reader empty.
            g.CharRaw = r.ReadB(r.Remaining);
            g.Open("角色");
        });

        net.Register(0x96, r =>
        {
            g.PledgeOwner = r.ReadS();
            g.PledgeId = r.ReadD(); r.ReadD();
            g.PledgeName = r.ReadS();
            g.PledgeLeader = r.ReadS();
            r.ReadD();
            g.PledgeLevel = r.ReadD();
            g.PledgeCastle = r.ReadD();
            g.PledgeHall = r.ReadD();
            g.PledgeFort = r.ReadD();
            g.PledgeRank = r.ReadD();
            g.PledgeRep = r.ReadD();
            r.ReadD(); r.ReadD();
            g.PledgeAllyId = r.ReadD();
            g.PledgeAlly = r.ReadS();
            r.ReadD(); r.ReadD(); r.ReadD();
            int n = r.ReadD();
            g.PledgeMembers.Clear();
            for (int i = 0; i < n && r.Remaining >= 6; i++)
            {
                g.PledgeMembers.Add(new GmClanMember
                {
                    Name = r.ReadS(),
                    Level = r.ReadD(),
                    ClassId = r.ReadD(),
                    Sex = r.ReadD(),
                    Race = r.ReadD(),
                    OnlineId = r.ReadD(),
                    HasSponsor = r.ReadD() != 0,
                });
            }
            g.Open("血盟");
        });

        net.Register(0x97, r =>
        {
            g.SkillOwner = r.ReadS();
            int n = r.ReadD();
            g.Skills.Clear();
            // Each skill is three ints and two bytes, which is 14 bytes, the amount checked before
            // every entry.
            for (int i = 0; i < n && r.Remaining >= 14; i++)
            {
                g.Skills.Add(new GmSkill
                {
                    Passive = r.ReadD() != 0,
                    Level = r.ReadD(),
                    SkillId = r.ReadD(),
                    Disabled = r.ReadC() != 0,
                    Enchantable = r.ReadC() != 0,
                });
            }
            g.Open("技能");
        });

        net.Register(0x99, r =>
        {
            g.QuestOwner = r.ReadS();
            g.Quests.Clear();
            // Exactly 5 bytes left after the owner name is treated as no quests. The window opens
            // with Quests already cleared, and the count is not read.
            if (r.Remaining == 5) { g.Open("任务"); return; }
            // The mask reads the 16-bit count as unsigned, so a raw short of -1 becomes 65535
            // rather than a negative count.
            int n = r.ReadH() & 0xFFFF;
            for (int i = 0; i < n && r.Remaining >= 8; i++)
            {
                g.Quests.Add((r.ReadD(), r.ReadD()));
            }
            g.Open("任务");
        });

        net.Register(0x9A, r =>
        {
            g.ItemOwner = r.ReadS();
            g.ItemLimit = r.ReadD();
            // A 16-bit field between the limit and the count is skipped.
            r.ReadH();
            int n = r.ReadH() & 0xFFFF;
            g.ItemList.Clear();
            // 68 bytes is the exact size consumed by InventoryState.Read.
            for (int i = 0; i < n && r.Remaining >= 68; i++)
            {
                g.ItemList.Add(InventoryState.Read(r));
            }
            g.Open("物品");
        });

        net.Register(0x9B, r =>
        {
            g.WhOwner = r.ReadS();
            g.WhAdena = r.ReadQ();
            int n = r.ReadH() & 0xFFFF;
            g.WhList.Clear();
            // A warehouse entry is the 68-byte item record plus one trailing int, which is 72
            // bytes.
            for (int i = 0; i < n && r.Remaining >= 72; i++)
            {
                g.WhList.Add(InventoryState.Read(r));
                r.ReadD();
            }
            g.Open("仓库");
        });

        net.Register(0xF0, r =>
        {
            for (int i = 0; i < 6; i++)
            {
                g.HennaStats[i] = r.ReadC();
            }
            r.ReadD();
            int n = r.ReadD();
            g.Hennas.Clear();
            // Each dye is an id followed by an int that is discarded.
            for (int i = 0; i < n && r.Remaining >= 8; i++)
            {
                g.Hennas.Add(r.ReadD());
                r.ReadD();
            }
            g.Open("纹样");
        });
    }
}
