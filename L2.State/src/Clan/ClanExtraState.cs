using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;
using L2.Net;
using L2.State;

namespace L2.State.Clan
{
    /// <summary>
    /// One clan in the local player's alliance.
    /// </summary>
    public sealed class AllyClan
    {
        public string Name = "";
        public string Leader = "";
        public int Level;
        public int Total;
        public int Online;
    }

    /// <summary>
    /// One skill the clan itself has taken.
    /// </summary>
    public sealed class ClanSkill
    {
        public int SkillId;
        public int Level;
        /// <summary>-1 for the main branch, otherwise the pledge unit the skill came from.</summary>
        public int SubType = -1;
    }

    /// <summary>
    /// A sub-pledge by name and commander.
    /// </summary>
    public sealed class SubPledgeInfo
    {
        public int Id;
        public string Name = "";
        public string Leader = "";
    }

    /// <summary>
    /// Clan and alliance information for the presentation layer: crests by id, clan
    /// names, the local player's alliance standing, clan skills and sub-pledges.
    /// </summary>
    public sealed class ClanExtraState
    {
        /// <summary>
        /// Clan crests by crest id.
        /// </summary>
        public readonly Dictionary<int, byte[]> PledgeCrests = new Dictionary<int, byte[]>();
        /// <summary>
        /// Large crests by crest id.
        /// </summary>
        public readonly Dictionary<int, byte[]> LargeCrests = new Dictionary<int, byte[]>();
        /// <summary>
        /// Alliance crests by crest id.
        /// </summary>
        public readonly Dictionary<int, byte[]> AllyCrests = new Dictionary<int, byte[]>();

        /// <summary>
        /// Clan and alliance names by clan id.
        /// </summary>
        public readonly Dictionary<int, (string name, string ally)> ClanNames = new Dictionary<int, (string, string)>();

        /// <summary>
        /// Alliance totals for the local player. The per-clan detail is kept in AllyClans.
        /// </summary>
        public string AllyName = "";
        public int AllyTotal;
        public int AllyOnline;
        public string AllyLeaderClan = "";
        public string AllyLeader = "";
        public readonly List<AllyClan> AllyClans = new List<AllyClan>();
        public int LeaderId;

        public readonly List<ClanSkill> Skills = new List<ClanSkill>();
        public readonly List<SubPledgeInfo> SubPledges = new List<SubPledgeInfo>();

        /// <summary>The most recent war event text.</summary>
        public string LastWarEvent = "";
        public int ClanId;
        public int CrestId;
        public int AllyId;
        public int AllyCrestId;

        public event Action Changed;
        public event Action<int> CrestArrived;
        public event Action<string> WarEvent;
        /// <summary>
        /// Changed carries no detail, so listeners reread whatever fields they display.
        /// </summary>
        internal void Raise() { if (Changed != null) { Changed(); } }
        internal void RaiseCrest(int id) { if (CrestArrived != null) { CrestArrived(id); } }
        /// <summary>
        /// LastWarEvent is stored before listeners run, so it is already current inside a handler.
        /// </summary>
        internal void RaiseWar(string t) { LastWarEvent = t; if (WarEvent != null) { WarEvent(t); } }
    }
}
