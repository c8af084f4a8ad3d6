/*
 * Keeps the teleport bookmark list. Info rebuilds the list from one packet that holds a skipped
 * int, the slot count, the entry count, and then for each entry its id, coordinates, name, icon
 * and tag in that order. Raise then bumps Serial and fires Changed.
 */
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Bookmarks
{
    public sealed class Bookmark
    {
        public int Id, X, Y, Z, Icon;
        public string Name = "", Tag = "";
    }

    public sealed class BookmarkState
    {
        public int Slots;
        public readonly List<Bookmark> List = new List<Bookmark>();

        /// <summary>每收到一次伺服器的封包就加一，叫出傳送清單的分頁才知道該不該重建。</summary>
        public int Serial;
        internal void Raise() { Serial++; Changed?.Invoke(); }
        public event System.Action Changed;
    }

    internal static class BookmarkPackets
    {
        public static void Info(PacketReader r, GameSession s)
        {
            BookmarkState st = s.Bookmarks;
            r.ReadD();
            st.Slots = r.ReadD();
            int n = r.ReadD();
            // The list is cleared first so it matches the packet exactly. A count of zero leaves
            // it empty.
            st.List.Clear();
            for (int i = 0; i < n; i++)
                st.List.Add(new Bookmark { Id = r.ReadD(), X = r.ReadD(), Y = r.ReadD(), Z = r.ReadD(), Name = r.ReadS(), Icon = r.ReadD(), Tag = r.ReadS() });
            st.Raise();
        }
    }
}
