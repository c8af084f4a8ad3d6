/*
 * Fills HennaState for removal. A count-driven loop reads 28-byte records of seven ints, where
 * DyeCount and Fee are ints and three ints are skipped. It ends by opening the window with
 * RemoveMode set, so HennaRequests picks the removal opcodes.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Henna;

internal static class HennaRemoveList
{
    public static void Handle(PacketReader r, GameSession s)
    {
        HennaState st = s.Henna;
        st.Adena = r.ReadQ();
        r.ReadD();
        int n = r.ReadD();
        st.List.Clear();
        for (int i = 0; i < n && r.Remaining >= 28; i++)
        {
            HennaEntry e = new()
            {
                Symbol = r.ReadD(),
                DyeItem = r.ReadD(),
                DyeCount = r.ReadD(),
            };
            r.ReadD();
            e.Fee = r.ReadD();
            r.ReadD();
            e.Allowed = r.ReadD() != 0;
            st.List.Add(e);
        }
        st.RemoveMode = true;
        st.Detail = null;
        st.Open = true;
        st.Raise();
        st.RaiseOpened();
    }
}
