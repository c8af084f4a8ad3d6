/*
 * Rebuilds the active quest list from the quest-list packet, replacing every entry, then raises
 * QuestState.Changed once.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Quests
{
    internal static class QuestPackets
    {
        public static void List(PacketReader r, GameSession s)
        {
            QuestState q = s.Quests;
            q.Active.Clear();
            int n = r.ReadH() & 0xFFFF;
            // Reads id and cond pairs until either the count or the remaining data runs out.
            for (int i = 0; i < n && r.Remaining >= 8; i++)
                q.Active.Add(new QuestEntry { Id = r.ReadD(), Cond = r.ReadD() });
            q.RaiseChanged();
        }
    }
}
