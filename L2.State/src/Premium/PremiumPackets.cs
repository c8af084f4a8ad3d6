/*
 * Tracks premium gift items for the session. A notify packet only sets the gift flag. The list
 * packet replaces the items, sets HasGift from the row count and marks the window open. Withdraw
 * sends a clamped count for one item. Close only clears the local open flag and sends nothing.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Premium
{
    internal static class PremiumPackets
    {
        public static void Notify(PacketReader r, GameSession s)
        {
            s.Premium.HasGift = true;
            s.Premium.Raise();
        }

        public static void List(PacketReader r, GameSession s)
        {
            PremiumState p = s.Premium;
            p.Items.Clear();
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                var it = new PremiumItem();
                it.Num = r.ReadD();
                it.CharId = r.ReadD();
                it.ItemId = r.ReadD();
                it.Count = r.ReadQ();
                r.ReadD();          // enchant
                it.Sender = r.ReadS();
                p.Items.Add(it);
            }
            // An empty list clears the flag, so the gift indicator turns off once everything is
            // withdrawn.
            p.HasGift = n > 0;
            // Opened fires only when the window was closed before this packet. Re-sent lists only
            // raise Changed.
            bool wasOpen = p.ListOpen;
            p.ListOpen = true;
            p.Raise();
            if (!wasOpen) p.RaiseOpened();
        }
    }

    public static class PremiumRequests
    {
        public static void Withdraw(GameSession s, PremiumItem it, long count)
        {
            if (it == null || count <= 0) return;
            // Requests above the held amount are cut to it. Asking for 25 of 10 sends 10.
            if (count > it.Count) count = it.Count;
            // 0xD0 sub 0x52: the item's own id in the premium window, not its objectId.
            s.Net.Send(new PacketWriter().C(0xD0).H(0x52).D(it.Num).D(it.CharId).Q(count).ToArray());
        }

        public static void Close(GameSession s)
        {
            // Nothing is sent to the server; the flag only makes the next list packet count as a
            // fresh open.
            s.Premium.ListOpen = false;
            s.Premium.Raise();
        }
    }
}
