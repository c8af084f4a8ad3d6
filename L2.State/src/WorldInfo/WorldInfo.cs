using System;
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.WorldInfo
{
    // One cursed weapon known to the world: just its id at first, plus a
    // location once the server reports where it is.
    public sealed class CursedInfo
    {
        public int    Id;
        public int    X, Y, Z;
        public bool   Held;
    }

    // One owned dominion.
    public sealed class DominionInfo
    {
        public int    Id;
        public string Name  = "";
        public string Owner = "";
        public int    Wards;
        public int    WarStart;
    }

    // The server overviews: the dominion list and the cursed weapon list.
    public sealed class WorldInfoState
    {
        public event Action Changed;
        internal void Raise() => Changed?.Invoke();

        public readonly List<CursedInfo> Cursed = new List<CursedInfo>();

        public readonly List<DominionInfo> Dominions = new List<DominionInfo>();
    }

    internal static class WorldInfoPackets
    {
        // CursedWeaponList: the ids of the cursed weapons that exist at all.
        public static void CursedList(PacketReader r, GameSession s)
        {
            var w = s.WorldInfo;
            int n = r.ReadD();

            // Ids already present keep their entry and any position set by CursedLocation. Only
            // ids not seen before are appended.
            var known = new HashSet<int>();
            foreach (var c in w.Cursed) known.Add(c.Id);
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadD();
                if (!known.Contains(id)) w.Cursed.Add(new CursedInfo { Id = id });
            }
            w.Raise();
        }

        // CursedWeaponLocation: count, then per weapon id, held flag 0/1 and
        // its position.
        public static void CursedLocation(PacketReader r, GameSession s)
        {
            var w = s.WorldInfo;
            int n = r.ReadD();
            // The location list replaces the whole set, so a weapon missing from this packet drops
            // out, even one known only from CursedList. A count of 0 leaves the list empty.
            w.Cursed.Clear();
            if (n == 0) { w.Raise(); return; }
            for (int i = 0; i < n; i++)
            {
                var c = new CursedInfo { Id = r.ReadD(), Held = r.ReadD() == 1 };
                c.X = r.ReadD(); c.Y = r.ReadD(); c.Z = r.ReadD();
                w.Cursed.Add(c);
            }
            w.Raise();
        }

        // Dominion: per dominion its id, its name, the owning clan's name, the
        // wards held there and the war start.
        public static void Dominion(PacketReader r, GameSession s)
        {
            var w = s.WorldInfo;
            int n = r.ReadD();
            w.Dominions.Clear();
            for (int i = 0; i < n; i++)
            {
                var d = new DominionInfo { Id = r.ReadD(), Name = r.ReadS(), Owner = r.ReadS() };
                // The per-ward values are read only to move the reader past them. Just their
                // number is kept as Wards.
                int guards = r.ReadD();
                for (int g = 0; g < guards; g++) r.ReadD();
                d.Wards    = guards;
                d.WarStart = r.ReadD();
                w.Dominions.Add(d);
            }
            w.Raise();
        }
    }

    public static class WorldInfoRequests
    {
        static Net.Wire.PacketWriter Ex(int sub)
        { var w = new Net.Wire.PacketWriter(); w.C(0xD0); w.H(sub); return w; }

        // Both requests are sent together.
        public static void Load(GameSession s)
        {
            // Both use the 0xD0 extended prefix, with 0x2b and 0x58 as sub-ids.
            s.Net.Send(Ex(0x2b).ToArray());
            s.Net.Send(Ex(0x58).ToArray());
        }
    }
}
