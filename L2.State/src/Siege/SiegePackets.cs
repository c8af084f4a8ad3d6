/*
 * Parses siege, fortress and dominion packets into the session's shared SiegeState. Each handler
 * clears the list it rebuilds, then finishes with Raise, which bumps Serial and fires Changed. The
 * handlers for the castle info, castle list, fort list and dominion windows also set that window's
 * Open flag and fire Opened. Info also requests the attacker and defender lists, and those replies
 * arrive later through Attackers and Defenders.
 */
using L2.Net.Wire;

namespace L2.State.Siege;

public sealed class SiegeClan
{
    public int ClanId;
    public string Name = "";
    public string Leader = "";
    public int Crest;
    public int Kind;
    public int AllyId;
    public string Ally = "";
}

public sealed class CastleRow
{
    public int Id;
    public string Owner = "";
    public int Tax;
    public int SiegeTime;
}

public sealed class FortRow
{
    public int Id;
    public string Owner = "";
    public bool InSiege;
    public int OwnedSec;
}

// 攻城 / 要塞 / 领地战状态。
public sealed class SiegeState
{
    /// <summary>
    /// Each Open flag is only set to true by these handlers. Nothing shown here resets it.
    /// </summary>
    public bool InfoOpen;
    public int CastleId;
    public bool IamOwnerLeader;
    public int OwnerClanId;
    public string OwnerClan = "";
    public string OwnerLeader = "";
    public int AllyId;
    public string OwnerAlly = "";
    public int Now;
    public int SiegeTime;
    public readonly List<int> TimeChoices = new();
    public readonly List<SiegeClan> Attackers = new();
    public readonly List<SiegeClan> Defenders = new();

    public bool CastlesOpen;
    public readonly List<CastleRow> Castles = new();

    public bool FortsOpen;
    public readonly List<FortRow> Forts = new();

    public int FortId;
    public bool FortInSiege;
    public readonly List<int> Barracks = new();

    public bool DominionOpen;
    public int TerritoryId;
    public string DomOwner = "";
    public string DomLeader = "";
    public string DomAlly = "";
    public int ClanReq;
    public int MercReq;
    public int WarTime;
    public int DomNow;
    public bool MyClanReg;
    public bool MyMercReg;
    public readonly List<(int territory, int wards)> Territories = new();

    public bool DominionWar;          // 领地战进行中
    public int MyTerritory;           // 自己所在的领地（进了才有）

    public static readonly Dictionary<int, string> Names = new()
    {
        [1] = "古鲁丁城", [2] = "狄恩城", [3] = "奇岩城", [4] = "欧瑞城", [5] = "亚丁城",
        [6] = "因纳得立城", [7] = "高达德城", [8] = "卢云城", [9] = "修加特城",
        [101] = "营地要塞", [102] = "古鲁丁南部要塞", [103] = "蜂窝要塞", [104] = "山谷要塞",
        [105] = "象牙塔要塞", [106] = "湖泊要塞", [107] = "盆地要塞", [108] = "沙滩要塞",
        [109] = "前线基地要塞", [110] = "沼地要塞", [111] = "遗址要塞", [112] = "芙罗兰警戒要塞",
        [113] = "云雾山脉警戒要塞", [114] = "赛勒诺斯警戒要塞", [115] = "龙脊警戒要塞",
        [116] = "地龙警戒要塞", [117] = "西部国境警戒要塞", [118] = "猎人村警戒要塞",
        [119] = "平原警戒要塞", [120] = "死灵关卡警戒要塞", [121] = "圣者之谷警戒要塞",
    };

    /// <summary>
    /// Ids missing from Names fall back to a prefix plus the number, so castle 999 reads "城 999".
    /// </summary>
    public static string Castle(int id) => Names.TryGetValue(id, out var n) ? n : "城 " + id;
    public static string Fort(int id) => Names.TryGetValue(id, out var n) ? n : "要塞 " + id;
    /// <summary>
    /// Raise increments Serial on every change, so a reader can compare Serial with the last value
    /// it saw.
    /// </summary>
    public int Serial;
    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }

    internal void RaiseOpened() => Opened?.Invoke();

    public event Action? Changed;
    public event Action? Opened;
}

internal static class SiegePackets
{
    public static void Info(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.CastleId = r.ReadD();
        g.IamOwnerLeader = r.ReadD() != 0;
        g.OwnerClanId = r.ReadD();
        g.OwnerClan = r.ReadS();
        g.OwnerLeader = r.ReadS();
        g.AllyId = r.ReadD();
        g.OwnerAlly = r.ReadS();
        g.Now = r.ReadD();
        g.SiegeTime = r.ReadD();
        g.TimeChoices.Clear();
        int n = r.ReadD();
        // The Remaining check stops the loop early when the count promises more ints than the
        // packet holds.
        for (int i = 0; i < n && r.Remaining >= 4; i++)
            g.TimeChoices.Add(r.ReadD());
        // Both lists are emptied before they are re-requested, so names from a previously viewed
        // castle do not show while the replies are pending.
        g.Attackers.Clear();
        g.Defenders.Clear();
        g.InfoOpen = true;
        g.Raise();
        // Opened fires after the state is filled. The two follow-up requests are sent last and use
        // the CastleId that was just read.
        g.RaiseOpened();
        // 攻方 / 守方列表一并请求
        SiegeRequests.Attackers(s, g.CastleId);
        SiegeRequests.Defenders(s, g.CastleId);
    }

    /// <summary>
    /// Attackers and defenders share one layout except for an extra Kind int after the crest on
    /// defender rows. Four header ints and one int after the count are skipped. This loop has no
    /// Remaining guard.
    /// </summary>
    private static void List(PacketReader r, List<SiegeClan> into, bool defender)
    {
        r.ReadD();
        r.ReadD();
        r.ReadD();
        r.ReadD();
        into.Clear();
        int n = r.ReadD();
        r.ReadD();
        for (int i = 0; i < n; i++)
        {
            var c = new SiegeClan
            {
                ClanId = r.ReadD(),
                Name = r.ReadS(),
                Leader = r.ReadS(),
                Crest = r.ReadD()
            };
            r.ReadD();
            if (defender)
                c.Kind = r.ReadD();
            c.AllyId = r.ReadD();
            c.Ally = r.ReadS();
            r.ReadS();
            r.ReadD();
            into.Add(c);
        }
    }

    public static void Attackers(PacketReader r, GameSession s) { List(r, s.Siege.Attackers, false); s.Siege.Raise(); }
    public static void Defenders(PacketReader r, GameSession s) { List(r, s.Siege.Defenders, true); s.Siege.Raise(); }

    public static void Castles(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.Castles.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
            g.Castles.Add(new CastleRow { Id = r.ReadD(), Owner = r.ReadS(), Tax = r.ReadD(), SiegeTime = r.ReadD() });
        g.CastlesOpen = true;
        g.Raise();
        g.RaiseOpened();
    }

    public static void Forts(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.Forts.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
            g.Forts.Add(new FortRow { Id = r.ReadD(), Owner = r.ReadS(), InSiege = r.ReadD() != 0, OwnedSec = r.ReadD() });
        g.FortsOpen = true;
        g.Raise();
        g.RaiseOpened();
    }

    /// <summary>
    /// FortSiege and FortMap both fill FortId and Barracks, but only FortMap updates FortInSiege.
    /// Neither sets an Open flag or fires Opened.
    /// </summary>
    public static void FortSiege(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.FortId = r.ReadD();
        int n = r.ReadD();
        g.Barracks.Clear();
        for (int i = 0; i < n && r.Remaining >= 4; i++)
            g.Barracks.Add(r.ReadD());
        g.Raise();
    }

    public static void FortMap(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.FortId = r.ReadD();
        g.FortInSiege = r.ReadD() != 0;
        int n = r.ReadD();
        g.Barracks.Clear();
        for (int i = 0; i < n && r.Remaining >= 4; i++)
            g.Barracks.Add(r.ReadD());
        g.Raise();
    }

    public static void Dominion(PacketReader r, GameSession s)
    {
        var g = s.Siege;
        g.TerritoryId = r.ReadD();
        g.DomOwner = r.ReadS();
        g.DomLeader = r.ReadS();
        g.DomAlly = r.ReadS();
        g.ClanReq = r.ReadD();
        g.MercReq = r.ReadD();
        g.WarTime = r.ReadD();
        g.DomNow = r.ReadD();
        g.MyClanReg = r.ReadD() != 0;
        g.MyMercReg = r.ReadD() != 0;
        r.ReadD();
        g.Territories.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            int t = r.ReadD();
            int m = r.ReadD();
            // Each territory carries m ints that are skipped and only counted. For example, m = 3
            // skips 12 bytes and stores (t, 3).
            r.Skip(4 * m);
            g.Territories.Add((t, m));
        }
        g.DominionOpen = true;
        g.Raise();
        g.RaiseOpened();
    }

    public static void WarStart(PacketReader r, GameSession s)
    {
        int objectId = r.ReadD();
        r.ReadD();
        int start = r.ReadD();            // 领地
        r.ReadD();
        r.ReadD();
        var g = s.Siege;
        // Only a war-start for the player's own object sets DominionWar and MyTerritory. Packets
        // for other objects still call Raise. Without a known Me, nothing is recorded.
        if (s.World.Me != null && objectId == s.World.Me.ObjectId)
        {
            g.DominionWar = true;
            g.MyTerritory = start;
        }
        g.Raise();
    }

    public static void WarEnd(PacketReader r, GameSession s)
    {
        // MyTerritory keeps its last value after the war ends, so read it only while DominionWar
        // is true.
        s.Siege.DominionWar = false;
        s.Siege.Raise();
    }
}
