/*
 * Sends bookmark commands. They all share one extended header followed by a sub-command number: 0
 * loads, 1 saves, 2 modifies, 3 deletes and 4 teleports.
 */
using L2.Net.Wire;

namespace L2.State.Bookmarks
{
    public static class BookmarkRequests
    {
        /// <summary>
        /// Each call creates a new writer, so the header is written once per packet, before the
        /// caller's own fields.
        /// </summary>
        private static PacketWriter Bm(int sub) => new PacketWriter().C(0xD0).H(0x51).D(sub);

        public static void Load(GameSession s) => s.Net.Send(Bm(0).ToArray());

        public static void Save(GameSession s, string name, int icon, string tag)
            => s.Net.Send(Bm(1).S(name).D(icon).S(tag ?? "").ToArray());

        public static void Modify(GameSession s, int id, string name, int icon, string tag)
            => s.Net.Send(Bm(2).D(id).S(name).D(icon).S(tag ?? "").ToArray());

        public static void Delete(GameSession s, int id) => s.Net.Send(Bm(3).D(id).ToArray());
        public static void Teleport(GameSession s, int id) => s.Net.Send(Bm(4).D(id).ToArray());
    }
}
