/*
 * Holds the player's clan as built from server packets: the clan fields, the member list, a
 * pending invite, and the answers to member info, power info, war list, grade list and rank power
 * requests. Each answer has a Has flag where one applies. ClanPackets writes these fields and
 * calls RaiseChanged.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Clan
{
    public sealed class ClanMember
    {
        public string Name = "";
        public int Level, ClassId, Race, Sex, OnlineId, PledgeType;
        public bool Online => OnlineId != 0;
    }

    public sealed class ClanState
    {
        public int ClanId, CrestId, Level, CastleId, HideoutId, FortId, Rank, Reputation, AllyId;
        public string Name = "", Leader = "", AllyName = "";
        public bool AtWar;
        public readonly List<ClanMember> Members = new List<ClanMember>();

        /// <summary>
        /// InClan depends only on ClanId, so Clear, which zeroes the id, also marks the player as
        /// clan-less.
        /// </summary>
        public bool InClan => ClanId != 0;

        /// <summary>對方發來的入盟邀請還沒處理。</summary>
        public string InviteFrom;

        public string InfoName = "", InfoTitle = "", InfoUnit = "", InfoSponsor = "";
        public int InfoGrade, InfoPledgeType;
        public bool HasInfo;
        public string PowerName = "";
        public int PowerGrade, PowerMask;
        public bool HasPower;
        /// <summary>戰爭清單：0 = 交戰方，1 = 被攻打。</summary>
        public readonly List<string>[] Wars = { new List<string>(), new List<string>() };

        public readonly List<(int Type, int Count)> Grades = new List<(int, int)>();

        /// <summary>正在編輯的職等，和它目前的位元遮罩。</summary>
        public int EditRank, EditMask;
        public bool HasEditMask;

        public event Action Changed;
        internal void RaiseChanged() => Changed?.Invoke();

        public ClanMember Find(string name)
        {
            // Uses a linear search with exact, case-sensitive comparison. The first match wins,
            // and null means no member has that name.
            foreach (ClanMember m in Members) if (m.Name == name) return m;
            return null;
        }

        internal void Clear()
        {
            // Resets only the id, the three name fields, the level and the members. Crest, castle,
            // reputation, war state and stored request answers keep their values.
            ClanId = 0;
            Name = Leader = AllyName = "";
            Level = 0;
            Members.Clear();
        }
    }
}
