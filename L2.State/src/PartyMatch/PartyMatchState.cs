/*
 * Client-side model of party-room matching: the browsable room list, the room the player is in
 * with its members, and the waiting list of players searching. PartyMatchPackets fills these
 * collections. Every update bumps Serial, so a view can spot a change by comparing a saved value.
 * RaiseOpened fires Opened and then Changed, so a listener on Changed alone still sees
 * window-opening updates.
 */
using System;
using System.Collections.Generic;

namespace L2.State.PartyMatch
{
    /// <summary>A named room.</summary>
    public sealed class RoomInfo
    {
        public int Id;
        public string Title = "";
        public int Location;
        public int MinLv;
        public int MaxLv;
        public int MaxMembers;
        public string Owner = "";
        /// <summary>
        /// A count, not a list. It is filled only from the find list, where it also sizes People.
        /// </summary>
        public int Members;
        /// <summary>
        /// Set only from the room-detail packet; it stays 0 on rows from the find list.
        /// </summary>
        public int Loot;
        public readonly List<(int ObjectId, string Name)> People = new List<(int, string)>();
    }

    public sealed class RoomMember
    {
        public int ObjectId;
        public string Name = "";
        public int ClassId;
        public int Level;
        public int Role;
    }

    /// <summary>A player parked in the searching list, seen by the leader.</summary>
    public sealed class Waiter
    {
        public string Name = "";
        public int ClassId;
        public int Level;
    }

    public sealed class PartyMatchState
    {
        /// <summary>
        /// Null when not in a room. The find list and room-close packets both reset it.
        /// </summary>
        public RoomInfo MyRoom;           // the room we are in
        public readonly List<RoomInfo> Rooms = new List<RoomInfo>();
        public readonly List<Waiter> Waiting = new List<Waiter>();
        public readonly List<RoomMember> Members = new List<RoomMember>();
        /// <summary>
        /// Incremented on every Raise and RaiseOpened, so a change is detected by comparing a saved
        /// value.
        /// </summary>
        public int Serial;
        public event Action Changed;
        public event Action Opened;

        internal void Raise()
        {
            Serial++;
            var c = Changed;
            if (c != null) c();
        }

        internal void RaiseOpened()
        {
            Serial++;
            var o = Opened;
            if (o != null) o();
            var c = Changed;
            if (c != null) c();
        }
    }
}
