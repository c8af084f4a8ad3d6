/*
 * Registers server packet handlers, both plain and extended opcodes, that decode miscellaneous
 * event data into the session's single EventExtraState. Most handlers overwrite scalar fields or
 * clear and refill a list, then raise Changed so the presentation layer can re-read everything.
 * Two extended opcodes carry no body and only fire BirthdayPopup or CcRetired. Raw blobs, such as
 * the Seven-Sign pages, cube data and hall decoration, are stored as opaque byte arrays taken from
 * the rest of the packet. Register must run once the session's Net and EventExtra are available,
 * because it captures both.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.Net;

namespace L2.State.Events
{
    /// <summary>
    /// Small, self-contained bundles the presentation layer occasionally consults but
    /// that have no other home: the Seven-Sign status, the monster race, the PvP-event
    /// scoreboard, the Command-Channel record, the Cube data, the BR event state, the
    /// birthday popup, the top-ranker stats, the boss record, the seed map and wards,
    /// the clan hall list and decoration, and client-side effects on objects.
    /// </summary>
    public sealed class EventExtraState
    {
        public int RaceA;
        public int RaceB;
        public readonly List<RaceMonster> Race = new List<RaceMonster>();

        public int SsqPage;
        public int SsqPeriod;
        public int SsqCycle;
        public int SsqMsgPeriod;
        public int SsqMsgUntil;
        public int SsqMyCabal;
        public int SsqMySeal;
        public long SsqStones;
        public long SsqAdena;
        public long DuskStone, DuskFestival, DuskTotal;
        public long DawnStone, DawnFestival, DawnTotal;
        public int DuskPct, DawnPct;
        /// <summary>
        /// Seven-Sign pages other than page 1 are kept raw here, keyed by page number; a later
        /// packet for the same page replaces the earlier bytes.
        /// </summary>
        public readonly Dictionary<int, byte[]> SsqPages = new Dictionary<int, byte[]>();

        public string MatchMsg = "";
        public int MatchMsgType;

        public int PvpType, PvpWinner;
        public int PvpBlueKills, PvpRedKills;
        public readonly List<PvpMember> PvpBlue = new List<PvpMember>();
        public readonly List<PvpMember> PvpRed = new List<PvpMember>();

        public int CcState;
        public int CcMyPoints;
        public readonly List<(string member, int points)> CcRecord = new List<(string, int)>();

        public int CubeSub;
        public int CubeStateSub;
        /// <summary>
        /// The cube and decoration blobs start as empty arrays rather than null, so readers can
        /// check Length before any packet arrives.
        /// </summary>
        public byte[] CubeData = new byte[0];
        public byte[] CubeState = new byte[0];

        public int BrEventId;
        public int BrEventState;
        /// <summary>
        /// The array is sized for exactly five values, matching the five ints the handler for
        /// extended opcode 188 writes in place.
        /// </summary>
        public int[] BrParams = new int[5];
        public string BrText1 = "";
        public string BrText2 = "";

        public int TopEvent, TopDay, TopCount, TopBest, TopMine;
        public int BossRank, BossPoints;
        public readonly List<(int day, int points)> BossRecord = new List<(int, int)>();

        public readonly List<(int level, int x, int y, int z)> SeedMap = new List<(int, int, int, int)>();
        public readonly List<(int objectId, int npcId, int hp, int maxHp)> Wards = new List<(int, int, int, int)>();

        public readonly List<AgitInfo> Agits = new List<AgitInfo>();
        public int AgitDecoId;
        public byte[] AgitDeco = new byte[0];

        /// <summary>
        /// Keyed by the object and effect pair, so a repeated effect on the same object overwrites
        /// its value, and nothing in this file ever removes an entry.
        /// </summary>
        public readonly Dictionary<(int objectId, int effect), int> ClientEffects = new Dictionary<(int, int), int>();

        public event Action Changed;
        public event Action BirthdayPopup;
        public event Action CcRetired;
        internal void Raise() { if (Changed != null) { Changed(); } }
        internal void RaiseBirthday() { if (BirthdayPopup != null) { BirthdayPopup(); } }
        internal void RaiseRetire() { if (CcRetired != null) { CcRetired(); } }
    }

    internal static class EventExtraPackets
    {
        /// <summary>
        /// Consumes every byte left in the packet, so it must be the last read a handler makes.
        /// </summary>
        private static byte[] Rest(PacketReader r) { return r.ReadB(r.Remaining); }

        public static void Register(GameSession s)
        {
            GameClient n = s.Net;
            EventExtraState e = s.EventExtra;

            n.Register(0xE3, r =>
            {
                e.RaceA = r.ReadD();
                e.RaceB = r.ReadD();
                int count = r.ReadD();
                e.Race.Clear();
                // The loop stops once fewer than 80 bytes remain, so a count larger than the
                // payload cannot read past its end; the entries already read are kept.
                for (int i = 0; i < count && r.Remaining >= 80; i++)
                {
                    RaceMonster m = new RaceMonster();
                    m.ObjectId = r.ReadD();
                    // The wire value carries an offset, so 1012345 is stored as NpcId 12345.
                    m.NpcId = r.ReadD() - 1000000;
                    m.StartX = r.ReadD(); m.StartY = r.ReadD(); m.StartZ = r.ReadD();
                    m.EndX = r.ReadD(); m.EndY = r.ReadD(); m.EndZ = r.ReadD();
                    m.Height = r.ReadF(); m.Radius = r.ReadF();
                    // The unread ints here and after Speeds are consumed only to keep the reader
                    // aligned with the next monster entry.
                    r.ReadD();
                    m.Speeds = r.ReadB(20);
                    r.ReadD();
                    r.ReadD();
                    e.Race.Add(m);
                }
                e.Raise();
            });

            n.Register(0xFB, r =>
            {
                e.SsqPage = r.ReadC();
                e.SsqPeriod = r.ReadC();
                // Only page 1 has a parsed layout; for every other page the rest of the packet is
                // stored as bytes under that page number, and SsqPeriod is updated in both cases.
                if (e.SsqPage == 1)
                {
                    e.SsqCycle = r.ReadD();
                    e.SsqMsgPeriod = r.ReadD();
                    e.SsqMsgUntil = r.ReadD();
                    e.SsqMyCabal = r.ReadC();
                    e.SsqMySeal = r.ReadC();
                    e.SsqStones = r.ReadQ();
                    e.SsqAdena = r.ReadQ();
                    e.DuskStone = r.ReadQ();
                    e.DuskFestival = r.ReadQ();
                    e.DuskTotal = r.ReadQ();
                    e.DuskPct = r.ReadC();
                    e.DawnStone = r.ReadQ();
                    e.DawnFestival = r.ReadQ();
                    e.DawnTotal = r.ReadQ();
                    e.DawnPct = r.ReadC();
                }
                else
                {
                    e.SsqPages[e.SsqPage] = Rest(r);
                }
                e.Raise();
            });

            n.RegisterEx(15, r =>
            {
                e.MatchMsgType = r.ReadC();
                e.MatchMsg = r.ReadS();
                e.Raise();
            });

            n.RegisterEx(126, r =>
            {
                e.PvpType = r.ReadD();
                e.PvpWinner = r.ReadD();
                // One int between the winner and the kill counts is skipped; the blue team list is
                // read before the red team list.
                r.ReadD();
                e.PvpBlueKills = r.ReadD();
                e.PvpRedKills = r.ReadD();
                ReadTeam(r, e.PvpBlue);
                ReadTeam(r, e.PvpRed);
                e.Raise();
            });

            n.RegisterEx(127, r =>
            {
                // This short update carries red kills first and then blue, the reverse of the
                // order in the full scoreboard packet.
                e.PvpRedKills = r.ReadD();
                e.PvpBlueKills = r.ReadD();
                e.Raise();
            });

            n.RegisterEx(137, r =>
            {
                e.CcState = r.ReadD();
                int count = r.ReadD();
                e.CcRecord.Clear();
                // Six bytes is the minimum each record needs before attempting a read; tuple
                // elements evaluate left to right, so the name is read before the points.
                for (int i = 0; i < count && r.Remaining >= 6; i++)
                {
                    e.CcRecord.Add((r.ReadS(), r.ReadD()));
                }
                e.Raise();
            });

            n.RegisterEx(138, r =>
            {
                e.CcMyPoints = r.ReadD();
                e.Raise();
            });

            // 0x8B 139 — Command Channel retire confirmation
            n.RegisterEx(139, r => { e.RaiseRetire(); });

            n.RegisterEx(151, r =>
            {
                e.CubeSub = r.ReadD();
                e.CubeData = Rest(r);
                e.Raise();
            });

            n.RegisterEx(152, r =>
            {
                e.CubeStateSub = r.ReadD();
                e.CubeState = Rest(r);
                e.Raise();
            });

            n.RegisterEx(188, r =>
            {
                e.BrEventId = r.ReadD();
                e.BrEventState = r.ReadD();
                // The five parameters are written into the existing array rather than a new one,
                // so a held reference to BrParams sees the update.
                for (int i = 0; i < 5; i++) { e.BrParams[i] = r.ReadD(); }
                e.BrText1 = r.ReadS();
                e.BrText2 = r.ReadS();
                e.Raise();
            });

            n.RegisterEx(189, r =>
            {
                e.TopEvent = r.ReadD();
                e.TopDay = r.ReadD();
                e.TopCount = r.ReadD();
                e.TopBest = r.ReadD();
                e.TopMine = r.ReadD();
                e.Raise();
            });

            // 0x8F 143 — the birthday popup.
            n.RegisterEx(143, r => { e.RaiseBirthday(); });

            // 0x34 52 — boss record.
            n.RegisterEx(52, r =>
            {
                e.BossRank = r.ReadD();
                e.BossPoints = r.ReadD();
                int count = r.ReadD();
                e.BossRecord.Clear();
                // Each boss entry is three ints, which is 12 bytes; the third int is read and
                // discarded.
                for (int i = 0; i < count && r.Remaining >= 12; i++)
                {
                    int day = r.ReadD();
                    int points = r.ReadD();
                    r.ReadD();
                    e.BossRecord.Add((day, points));
                }
                e.Raise();
            });

            // 0xA1 161 — seed map positions.
            n.RegisterEx(161, r =>
            {
                int count = r.ReadD();
                e.SeedMap.Clear();
                for (int i = 0; i < count && r.Remaining >= 16; i++)
                {
                    // Tuple elements evaluate left to right, so the four ints land in the level,
                    // x, y and z slots in wire order; 16 bytes is four ReadD calls at four bytes
                    // each.
                    e.SeedMap.Add((r.ReadD(), r.ReadD(), r.ReadD(), r.ReadD()));
                }
                e.Raise();
            });

            // 0x93 147 — wards.
            n.RegisterEx(147, r =>
            {
                int count = r.ReadD();
                e.Wards.Clear();
                for (int i = 0; i < count && r.Remaining >= 16; i++)
                {
                    // Ward entries fill the objectId, npcId, hp and maxHp slots in read order,
                    // under the same 16-byte guard as the seed map.
                    e.Wards.Add((r.ReadD(), r.ReadD(), r.ReadD(), r.ReadD()));
                }
                e.Raise();
            });

            n.RegisterEx(22, r =>
            {
                int count = r.ReadD();
                e.Agits.Clear();
                // The 8-byte guard covers the two ints per hall entry; the two strings between
                // them are read without a length check.
                for (int i = 0; i < count && r.Remaining >= 8; i++)
                {
                    AgitInfo a = new AgitInfo();
                    a.Id = r.ReadD();
                    a.Clan = r.ReadS();
                    a.Leader = r.ReadS();
                    a.Type = r.ReadD();
                    e.Agits.Add(a);
                }
                e.Raise();
            });

            n.Register(0xFD, r =>
            {
                e.AgitDecoId = r.ReadD();
                e.AgitDeco = Rest(r);
                e.Raise();
            });

            // 0xC2 194 — client-side effects on an object.
            n.RegisterEx(194, r =>
            {
                int oid = r.ReadD();
                int effect = r.ReadD();
                // The third int becomes the value for this object and effect pair, replacing any
                // earlier value for the same pair.
                e.ClientEffects[(oid, effect)] = r.ReadD();
                e.Raise();
            });
        }

        private static void ReadTeam(PacketReader r, List<PvpMember> list)
        {
            // Clearing happens after the count is read, so a truncated team section leaves a
            // partial list rather than stale entries from the previous scoreboard.
            int count = r.ReadD();
            list.Clear();
            for (int i = 0; i < count && r.Remaining >= 10; i++)
            {
                PvpMember m = new PvpMember();
                m.Name = r.ReadS();
                m.Kills = r.ReadD();
                m.Deaths = r.ReadD();
                list.Add(m);
            }
        }
    }
}
