/*
 * Data model for olympiad observing: fighters keyed by object id, the match list, match results
 * and the hero list, all held by OlympiadState. OlympiadPackets fills these and calls Raise, which
 * bumps Serial and fires Changed. RaiseOpened is separate so a window is announced only when a
 * list or result first becomes visible.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Olympiad
{
    public sealed class OlyFighter
    {
        public int Side;          // 0／1
        public int ObjectId;
        public string Name = "";
        public int ClassId;
        public int Hp, MaxHp, Cp, MaxCp;
        public readonly List<ValueTuple<int, int, int>> Buffs = new List<ValueTuple<int, int, int>>(); // id level 剩余秒
    }

    public sealed class OlyMatch
    {
        public int Stadium;
        public int Kind, State;
        public string P1 = "", P2 = "";
    }

    public sealed class OlyResultRow
    {
        public string Name = "", Clan = "";
        public int ClanId, ClassId, Damage, Points, Diff;
    }

    public sealed class HeroRow
    {
        public string Name = "", Clan = "", Ally = "";
        public int ClassId, ClanCrest, AllyCrest, Count;
    }

    /// <summary>竞技场旁观与胜者结果。</summary>
    public sealed class OlympiadState
    {
        /// <summary>
        /// Set from the mode packet; 0 also clears Fighters and ListOpen.
        /// </summary>
        public int Mode;                   // 0 关
public bool MatchEnded;
        public DateTime EndAt;
        public bool ListOpen;              // 比赛列表已打开
        public bool ResultOpen;
        public bool Tie;
        public string Winner = "";
        public int WinTeam, LoseTeam;
        public readonly List<OlyResultRow> Winners = new List<OlyResultRow>();
        public readonly List<OlyResultRow> Losers = new List<OlyResultRow>();
        public bool HeroOpen;
        public readonly List<HeroRow> Heroes = new List<HeroRow>();
public readonly Dictionary<int, OlyFighter> Fighters = new Dictionary<int, OlyFighter>();
        public readonly List<OlyMatch> Matches = new List<OlyMatch>();

        /// <summary>
        /// Changed fires on every update; Opened fires only when the packet handlers call
        /// RaiseOpened.
        /// </summary>
        public event Action Changed, Opened;

        /// <summary>状态每变一次加一。</summary>
public int Serial;

        /// <summary>
        /// Serial rises even with no subscribers, so a poller can compare it with a saved value.
        /// </summary>
        internal void Raise() { Serial++; if (Changed != null) Changed(); }

        internal void RaiseOpened()
        {
            if (Opened != null) Opened();
        }
        /// <summary>
        /// Get-or-create: an unknown object id gets a new fighter that is stored before being
        /// returned.
        /// </summary>
        internal OlyFighter Get(int obj)
        {
            OlyFighter f;
            if (!Fighters.TryGetValue(obj, out f)) { f = new OlyFighter { ObjectId = obj }; Fighters[obj] = f; }
            return f;
        }
    }
}
