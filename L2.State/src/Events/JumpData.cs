/*
 * Plain data holders with public fields and no behavior: a race monster's start and end points
 * with a 20-byte speed table, a PvP row of kills and deaths, and an Id/Type record with clan and
 * leader names.
 */
namespace L2.State.Events;

/// <summary>赛跑怪物。</summary>
public sealed class RaceMonster
{
    public int ObjectId;
    public int NpcId;
    public int StartX;
    public int StartY;
    public int StartZ;
    public int EndX;
    public int EndY;
    public int EndZ;
    public double Height;
    public double Radius;
    /// <summary>
    /// Starts as 20 zero bytes; whoever fills it writes into this array or replaces it.
    /// </summary>
    public byte[] Speeds = new byte[20];
}

/// <summary>PvP 排行。</summary>
public sealed class PvpMember
{
    public string Name = "";
    public int Kills;
    public int Deaths;
}

/// <summary>地区/要塞信息。</summary>
public sealed class AgitInfo
{
    public int Id;
    public int Type;
    public string Clan = "";
    public string Leader = "";
}
