/*
 * Decodes party-room packets into the session's PartyMatchState and builds the matching client
 * requests. The find list, room detail, member list, single-member add or remove, room close and
 * waiting list each read their own layout. They then raise either Opened plus Changed, or Changed
 * alone. An incoming room invitation is not stored here but queued as a confirmation prompt. Its
 * callback answers through PartyMatchRequests.Answer, so the reply goes out as this module's own
 * packet.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;
using L2.Data.L2text;

namespace L2.State.PartyMatch
{
    internal static class PartyMatchPackets
    {
        /// <summary>ExListPartyMatchingWaitingRoom: the find list.</summary>
        public static void List(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            // The total is read only to move past it. The loop runs on the second count, which is
            // the number of rows in this packet.
            r.ReadD();                          // total count
            int n = r.ReadD();
            // Receiving the find list also clears MyRoom and the member list, so state reflects
            // not being in any room.
            p.Rooms.Clear();
            p.MyRoom = null;
            p.Members.Clear();
            for (int i = 0; i < n; i++)
            {
                RoomInfo room = new RoomInfo();
                room.Id = r.ReadD();
                room.Title = r.ReadS();
                room.Location = r.ReadD();
                room.MinLv = r.ReadD();
                room.MaxLv = r.ReadD();
                room.MaxMembers = r.ReadD();
                room.Owner = r.ReadS();
                room.Members = r.ReadD();
                // room.Members doubles as the count of id/name pairs that follow. For example, 3
                // means three pairs are read into People.
                for (int j = 0; j < room.Members; j++)
                {
                    int id = r.ReadD();
                    room.People.Add((id, r.ReadS()));
                }
                p.Rooms.Add(room);
            }
            p.RaiseOpened();
        }

        /// <summary>ExPartyRoomMember: the room we are in, leader only.</summary>
        public static void Detail(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            // The field order differs from the list row: size and level bounds come first and the
            // title last. This packet also carries Loot but no owner or people, and it does not
            // touch Rooms.
            var room = new RoomInfo();
            room.Id = r.ReadD();
            room.MaxMembers = r.ReadD();
            room.MinLv = r.ReadD();
            room.MaxLv = r.ReadD();
            room.Loot = r.ReadD();
            room.Location = r.ReadD();
            room.Title = r.ReadS();
            p.MyRoom = room;
            p.RaiseOpened();
        }

        static RoomMember ReadMember(PacketReader r)
        {
            var m = new RoomMember();
            m.ObjectId = r.ReadD();
            m.Name = r.ReadS();
            m.ClassId = r.ReadD();
            m.Level = r.ReadD();
            return m;
        }

        public static void Members(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            r.ReadD();
            int n = r.ReadD();
            p.Members.Clear();
            for (int i = 0; i < n; i++)
            {
                RoomMember m = ReadMember(r);
                // Of the three ints after the shared prefix, only the middle one is kept, as Role.
                r.ReadD();
                m.Role = r.ReadD();
                r.ReadD();
                p.Members.Add(m);
            }
            p.Raise();
        }

        /// <summary>Add, Remove: one row.</summary>
        public static void Manage(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            int action = r.ReadD();
            RoomMember m = ReadMember(r);
            r.ReadD();
            m.Role = r.ReadD();
            // Any existing row for that object id is removed first. An update therefore replaces
            // the row and moves it to the end, and duplicates never build up.
            p.Members.RemoveAll(o => o.ObjectId == m.ObjectId);
            // Action 2 removes only. Any other value re-adds the freshly read row.
            if (action != 2) p.Members.Add(m);
            p.Raise();
        }

        public static void Close(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            p.MyRoom = null;
            p.Members.Clear();
            p.Raise();
        }

        public static void Ask(PacketReader r, GameSession s)
        {
            string who = r.ReadS();
            // The prompt lasts 15000 ms from now. Its Custom callback makes PromptRequests.Answer
            // call PartyMatchRequests.Answer instead of sending the generic confirm packet.
            s.Prompt.Confirms.Add(new L2.State.Prompts.ConfirmAsk
            {
                Text = who + " 邀请你进入他的队伍房间，要进去吗？",
                Custom = yes => PartyMatchRequests.Answer(s, yes),
                TimeMs = 15000,
                At = DateTime.UtcNow,
            });
            s.Prompt.Raise();
        }

        /// <summary>Searching list: what the leader's "good players" tab draws.</summary>
        public static void WaitList(PacketReader r, GameSession s)
        {
            PartyMatchState p = s.PartyMatch;
            r.ReadD();
            int n = r.ReadD();
            // Replaced wholesale on each packet. Rows carry no object id, only name, class and
            // level.
            p.Waiting.Clear();
            for (int i = 0; i < n; i++)
            {
                var w = new Waiter();
                w.Name = r.ReadS();
                w.ClassId = r.ReadD();
                w.Level = r.ReadD();
                p.Waiting.Add(w);
            }
            p.Raise();
        }
    }

    public static class PartyMatchRequests
    {
        /// <summary>0xD0 + a short sub-id.</summary>
        static PacketWriter Ex(int sub) { return new PacketWriter().C(0xD0).H(sub); }

        public static void Open(GameSession s, bool allLevels, int region = 0)
        {
            // Fixed layout: 1, then the region, then 1 or 0 for the all-levels flag.
            s.Net.Send(new PacketWriter().C(0x7F).D(1).D(region).D(allLevels ? 1 : 0).ToArray());
        }

        public static void SaveRoom(GameSession s, int roomId, int maxMembers, int minLv, int maxLv, int loot, string title)
        {
            // A null title is sent as an empty string so the writer always gets a string.
            s.Net.Send(new PacketWriter().C(0x80).D(roomId).D(maxMembers).D(minLv).D(maxLv).D(loot).S(title ?? "").ToArray());
        }

        // 0x81: new room, the selected row, join, or the quick-join form.
        public static void Join(GameSession s, int roomId)
        {
            // Joining by id sends the room id followed by three zero ints. AutoJoin below uses the
            // same opcode with 0, -1, 1, 1.
            s.Net.Send(new PacketWriter().C(0x81).D(roomId).D(0).D(0).D(0).ToArray());
        }

        public static void AutoJoin(GameSession s)
        {
            s.Net.Send(new PacketWriter().C(0x81).D(0).D(-1).D(1).D(1).ToArray());
        }

        public static void Leave(GameSession s, int roomId)
        {
            s.Net.Send(Ex(0x0B).D(roomId).D(0).ToArray());
        }

        public static void Dismiss(GameSession s, int roomId)
        {
            s.Net.Send(Ex(0x0A).D(roomId).D(0).ToArray());
        }

        /// <summary>Kick by object id, not name.</summary>
        public static void Oust(GameSession s, int objId)
        {
            s.Net.Send(Ex(0x09).D(objId).ToArray());
        }

        public static void ExitWaiting(GameSession s)
        {
            s.Net.Send(Ex(0x25).ToArray());
        }

        /// <summary>Invite a named player into the room.</summary>
        public static void Invite(GameSession s, string name)
        {
            s.Net.Send(Ex(0x2F).S(name).ToArray());
        }

        /// <summary>Accept or refuse an invitation the server put to this character.</summary>
        public static void Answer(GameSession s, bool yes)
        {
            s.Net.Send(Ex(0x30).D(yes ? 1 : 0).ToArray());
        }

        /// <summary>Leader's view of who is searching for a room.</summary>
        public static void WaitList(GameSession s, int minLv = 1, int maxLv = 85)
        {
            // Defaults request levels 1 through 85. The leading and trailing 1 are sent as fixed
            // values.
            s.Net.Send(Ex(0x31).D(1).D(minLv).D(maxLv).D(1).ToArray());
        }
    }
}
