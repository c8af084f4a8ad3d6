/*
 * Parses the skill-learning window packets into the session's AcquireSkillState: the learnable
 * list with its type, the cost of one chosen skill, and the close notice.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

internal static class AcquireSkillPackets
{
    public static void List(PacketReader r, GameSession s)
    {
        var st = s.Learn;
        st.Type = r.ReadD();
        st.List.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            st.List.Add(new LearnRow { Id = r.ReadD(), Level = r.ReadD(), MaxLevel = r.ReadD(), Sp = r.ReadD(), Req = r.ReadD() });
            // Rows of type 3 carry one extra trailing int. AcquireSkillRequests.Learn mirrors this
            // by appending a 0.
            if (st.Type == 3)
                r.ReadD();
        }
        // Opened fires only on the closed-to-open transition, so a list refresh while the window
        // is showing raises just Changed.
        bool wasClosed = !st.Open;
        st.Open = true;
        st.Raise();
        if (wasClosed)
            st.RaiseOpened();
    }

    public static void Info(PacketReader r, GameSession s)
    {
        var st = s.Learn;
        st.InfoId = r.ReadD();
        st.InfoLevel = r.ReadD();
        st.InfoSp = r.ReadD();
        r.ReadD();
        st.InfoReq.Clear();
        int c = r.ReadD();
        for (int i = 0; i < c; i++)
        {
            r.ReadD();
            int itemId = r.ReadD();
            // The item count is read as a 64-bit value. The ints before and after it are
            // discarded.
            long cnt = r.ReadQ();
            r.ReadD();
            st.InfoReq.Add((itemId, cnt));
        }
        st.Raise();
    }

    public static void Done(PacketReader r, GameSession s)
    {
        s.Learn.Open = false;
        s.Learn.Raise();
    }
}
