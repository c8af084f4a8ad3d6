/*
 * Handles the dye drawing list. It reads adena and slot count, skips an int, then reads 28-byte
 * entries (two ints, two longs, one int) until the payload runs short, with no count field. It
 * opens HennaState in draw mode, clears any old detail, and raises Changed and then Opened.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Henna;

internal static class HennaEquipList
{
    public static void Handle(PacketReader r, GameSession s)
    {
        HennaState st = s.Henna;
        st.Adena = r.ReadQ();
        st.Slots = r.ReadD();
        r.ReadD();
        st.List.Clear();
        while (r.Remaining >= 28)
        {
            st.List.Add(new HennaEntry
            {
                Symbol = r.ReadD(),
                DyeItem = r.ReadD(),
                DyeCount = r.ReadQ(),
                Fee = r.ReadQ(),
                Allowed = r.ReadD() != 0,
            });
        }
        st.RemoveMode = false;
        st.Detail = null;
        st.Open = true;
        st.Raise();
        st.RaiseOpened();
    }
}
