/*
 * Decodes olympiad packets into the session's OlympiadState. Mode, fighter info, buffs and match
 * end update live observing state, while Receive and HeroList replace whole lists. Each handler
 * finishes with Raise, and list handlers also call RaiseOpened so a view can open. Lists are
 * cleared before being refilled, so each packet replaces the earlier contents.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Olympiad
{
    internal static class OlympiadPackets
    {
        /// <summary>观战模式切换。</summary>
        public static void Mode(PacketReader r, GameSession s)
        {
            OlympiadState o = s.Olympiad;
            o.Mode = r.ReadC();
            // Leaving the mode drops all fighters and closes the list; entering any non-zero mode
            // clears MatchEnded for the next fight.
            if (o.Mode == 0) { o.Fighters.Clear(); o.ListOpen = false; } else o.MatchEnded = false;
            o.Raise();
        }

        /// <summary>选手信息。站位和血条都从这里取。</summary>
        public static void UserInfo(PacketReader r, GameSession s)
        {
            OlympiadState o = s.Olympiad;
            int side = r.ReadC();
            int obj = r.ReadD();
            // Get creates the fighter on first sight, so info can come before any buff packet.
            OlyFighter f = o.Get(obj);
            f.Side = side;
            f.Name = r.ReadS();
            f.ClassId = r.ReadD();
            f.Hp = r.ReadD(); f.MaxHp = r.ReadD();
            f.Cp = r.ReadD(); f.MaxCp = r.ReadD();
            o.Raise();
        }

        /// <summary>Buff 列表：整包是这人身上此刻的全部 Buff，带剩余秒数。</summary>
        public static void Spelled(PacketReader r, GameSession s)
        {
            OlyFighter f = s.Olympiad.Get(r.ReadD());
            // The packet holds the full current set, so the old list is cleared first.
            f.Buffs.Clear();
            int n = r.ReadD();
            // Each buff takes 10 bytes, a 4-byte id, a 2-byte level and 4 bytes left, so a short
            // packet stops the loop early.
            for (int i = 0; i < n && r.Remaining >= 10; i++)
            {
                int skillId = r.ReadD();
                int level = r.ReadH();
                int left = r.ReadD();
                f.Buffs.Add(new ValueTuple<int, int, int>(skillId, level, left));
            }
            s.Olympiad.Raise();
        }

        public static void MatchEnd(PacketReader r, GameSession s)
        {
            OlympiadState o = s.Olympiad;
            o.MatchEnded = true;
            // Stored in UTC at arrival; the packet body is not read.
            o.EndAt = DateTime.UtcNow;
            o.Raise();
        }

        public static void Receive(PacketReader r, GameSession s)
        {
            OlympiadState o = s.Olympiad;
            int sub = r.ReadD();
            // Sub 0 carries the match list and any other value carries a result.
            if (sub == 0)
            {
                o.Matches.Clear();
                // The type field is read only to move past it.
                int n = r.ReadD(); int _type = r.ReadD();
                for (int i = 0; i < n; i++)
                    o.Matches.Add(new OlyMatch { Stadium = r.ReadD(), Kind = r.ReadD(), State = r.ReadD(),
                                                 P1 = r.ReadS(), P2 = r.ReadS() });
                // Opened fires only when the list goes from closed to open; later refreshes raise
                // Changed only.
                bool first = !o.ListOpen;
                o.ListOpen = true;
                o.Raise();
                if (first) o.RaiseOpened();
            }
            else
            {
                // Winners and losers are read back to back, each with its team number first, then
                // its rows.
                o.Tie = r.ReadD() != 0;
                o.Winner = r.ReadS();
                o.WinTeam = r.ReadD(); Rows(r, o.Winners);
                o.LoseTeam = r.ReadD(); Rows(r, o.Losers);
                o.ResultOpen = true;
                o.Raise();
                o.RaiseOpened();
            }
        }

        /// <summary>
        /// Clears the target list and fills it from a count-prefixed block of rows.
        /// </summary>
        private static void Rows(PacketReader r, List<OlyResultRow> into)
        {
            into.Clear();
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
                into.Add(new OlyResultRow { Name = r.ReadS(), Clan = r.ReadS(), ClanId = r.ReadD(),
                                            ClassId = r.ReadD(), Damage = r.ReadD(), Points = r.ReadD(),
                                            Diff = r.ReadD() });
        }

        public static void HeroList(PacketReader r, GameSession s)
        {
            OlympiadState o = s.Olympiad;
            o.Heroes.Clear();
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
                o.Heroes.Add(new HeroRow { Name = r.ReadS(), ClassId = r.ReadD(), Clan = r.ReadS(),
                                           ClanCrest = r.ReadD(), Ally = r.ReadS(),
                                           AllyCrest = r.ReadD(), Count = r.ReadD() });
            // Opened fires on every hero list, unlike the match list.
            o.HeroOpen = true;
            o.Raise();
            o.RaiseOpened();
        }
    }
}
