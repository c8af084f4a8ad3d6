/*
 * Wires tutorial and quest-detail server packets into QuestExtraState and sends tutorial requests
 * back. Register must run once per session before these packets arrive. Each handler reads its
 * fields, updates the shared state and fires Changed or a dedicated event. TutorialMarkClicked
 * reports a click and removes the mark locally in one step.
 */
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Quests
{
    internal static class QuestExtraPackets
    {
        public static void Register(GameSession s)
        {
            var c = s.Net;
            var q = s.QuestExtra;

            // ---------- 新手引导 ----------
            c.Register(167, r =>   // TutorialShowQuestionMark
            {
                int id = r.ReadD();
                // Duplicate mark ids are ignored, so each mark appears once in the list.
                if (!q.TutorialMarks.Contains(id)) q.TutorialMarks.Add(id);
                q.Raise();
            });
            c.Register(168, r =>   // TutorialEnableClientEvent
            {
                // TutorialEvents is a set, so a repeated event id adds nothing but still fires
                // Changed.
                q.TutorialEvents.Add(r.ReadD());
                q.Raise();
            });
            // These three packets carry no fields that are read; they only signal a window to
            // close or open.
            c.Register(169, _ => q.RaiseClose());                                 // TutorialCloseHtml
            c.RegisterEx(32, _ => q.RaiseInfo());                                 // ExShowQuestInfo
            c.RegisterEx(33, r =>   // ExShowQuestMark
            {
                q.MarkedQuest = r.ReadD();
                q.Raise();
            });
            c.RegisterEx(197, r =>   // ExQuestNpcLogList
            {
                int questId = r.ReadD();
                // The count is one byte, so a packet holds at most 255 entries; the loop also
                // stops when fewer than 9 bytes remain, the size of one entry (4 + 1 + 4).
                int n = r.ReadC();
                var list = new List<QuestNpcLog>();
                for (int i = 0; i < n && r.Remaining >= 9; i++)
                {
                    // The wire value carries an offset of 1000000, so 1000123 becomes NpcId 123.
                    var log = new QuestNpcLog
                    {
                        NpcId = r.ReadD() - 1000000, // NpcStringId.getId()=1000000+id（dump NpcStringId）
                    };
                    // The byte between the id and the count is read and discarded.
                    r.ReadC();
                    log.Count = r.ReadD();
                    list.Add(log);
                }
                // Each packet replaces the whole log list for that quest id; other quests' lists
                // are kept.
                q.NpcLogs[questId] = list;
                q.Raise();
            });
            c.RegisterEx(198, r =>   // ExQuestItemList
            {
                // The mask keeps the 16-bit count in 0..65535.
                int n = r.ReadH() & 0xFFFF;
                // The map is cleared first, so each packet is a full snapshot; items are keyed by
                // object id and a repeated id keeps the last one read.
                q.QuestItems.Clear();
                for (int i = 0; i < n && r.Remaining >= 68; i++)
                {
                    var it = InventoryState.Read(r);
                    q.QuestItems[it.ObjectId] = it;
                }
                q.Raise();
            });
            c.RegisterEx(56, _ => q.RaiseGuide());                                // ExShowAdventurerGuideBook
        }
    }

    public static class QuestExtraRequests
    {
        /// <summary>RequestTutorialQuestionMarkPressed（proto 135）。</summary>
        public static void TutorialMarkClicked(GameSession s, int markId)
        {
            s.Net.Send(new PacketWriter().C(135).D(markId).ToArray());
            // The mark is removed locally right after sending, without waiting for a server reply.
            s.QuestExtra.TutorialMarks.Remove(markId);
            s.QuestExtra.Raise();
        }

        /// <summary>教程客户端事件（proto 136）。</summary>
        public static void TutorialClientEvent(GameSession s, int eventId)
            => s.Net.Send(new PacketWriter().C(136).D(eventId).ToArray());
    }
}
