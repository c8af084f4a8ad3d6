/*
 * Plain data holders for party pets and party buffs, plus PartyExtraState, which keeps them along
 * with the latest join answer and looting vote. The packet handlers write into its fields and then
 * call one of its Raise methods. Each Raise method copies the event to a local before invoking, so
 * a listener that unsubscribes mid-call does not cause a null call.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Party
{
    /// <summary>A summon owned by another party member, kept until it despawns.</summary>
    public sealed class PartyPet
    {
        public int ObjectId;
        public int NpcId;
        public int SummonType;
        public int OwnerId;
        public string Name = "";
        public int Hp, MaxHp;
        public int Mp, MaxMp;
        public int Level;
    }

    /// <summary>One buff on a party member.</summary>
    public sealed class PartyBuff
    {
        public int SkillId;
        public int Level;
        public int Seconds;
    }

    /// <summary>Party pets, buffs, join answers and the looting rule votes.</summary>
    public sealed class PartyExtraState
    {
        /// <summary>
        /// Keyed by the pet's object id, so a repeat window packet replaces rather than duplicates.
        /// </summary>
        public readonly Dictionary<int, PartyPet> Pets = new Dictionary<int, PartyPet>();
        /// <summary>
        /// Keyed by the party member's object id; each value is the member's full current buff
        /// list.
        /// </summary>
        public readonly Dictionary<int, List<PartyBuff>> Buffs = new Dictionary<int, List<PartyBuff>>();
        /// <summary>
        /// Stays -1 until the first join answer arrives.
        /// </summary>
        public int LastJoinResponse = -1;
        public string LootingAskFrom;
        public int LootingAskType;
        /// <summary>
        /// Stays -1 until a looting result packet arrives. After that it holds the raw result, zero
        /// included.
        /// </summary>
        public int LootingResult = -1;
        public int LootingType;

        public event Action Changed;
        public event Action<int> JoinResponded;
        public event Action<string, int> LootingAsked;

        internal void Raise()
        {
            var c = Changed;
            if (c != null) c();
        }

        internal void RaiseJoin(int v)
        {
            // The value is stored before the event fires, so listeners can also read it from
            // LastJoinResponse.
            LastJoinResponse = v;
            var j = JoinResponded;
            if (j != null) j(v);
        }

        internal void RaiseLooting(string who, int type)
        {
            LootingAskFrom = who;
            LootingAskType = type;
            var l = LootingAsked;
            if (l != null) l(who, type);
        }
    }
}
