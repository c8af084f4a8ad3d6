/*
 * Refreshes worn dye data: six signed bonuses, then worn symbol ids read in pairs whose second int
 * is dropped, bounded by the slot count and the remaining bytes.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Henna;

internal static class HennaInfo
{
    public static void Handle(PacketReader r, GameSession s)
    {
        HennaState st = s.Henna;
        for (int i = 0; i < 6; i++)
        {
            // The sbyte cast makes a byte of 251 become -5.
            st.Bonus[i] = (sbyte)r.ReadC();
        }

        r.ReadD();
        int slots = r.ReadD();
        st.Worn.Clear();
        for (int i = 0; i < slots && r.Remaining >= 8; i++)
        {
            st.Worn.Add(r.ReadD());
            r.ReadD();
        }
        st.Raise();
    }
}
