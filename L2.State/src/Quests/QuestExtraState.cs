/*
 * Holds tutorial marks and events, the marked quest, per-quest NPC logs and quest items, filled by
 * QuestExtraPackets and cleared of marks by QuestExtraRequests. Changed covers data updates; the
 * other three events only tell the UI to close or open a window and carry no data.
 */
using System;
using System.Collections.Generic;
using L2.State.Items;

namespace L2.State.Quests
{
    /// <summary>任务线索：某个 NPC 身上的任务进度（ExQuestNpcLogList）。</summary>
    public sealed class QuestNpcLog
    {
        public int NpcId;
        public int Count;
    }

    public sealed class QuestExtraState
    {
        // ---------- 新手引导 ----------
        /// <summary>TutorialShowQuestionMark：教程问号标记 id 列表。</summary>
        public readonly List<int> TutorialMarks = new();
        /// <summary>
        /// A set, so each client event id is stored once.
        /// </summary>
        public readonly HashSet<int> TutorialEvents = new();

        /// <summary>ExShowQuestMark 标出的任务 id。</summary>
        public int MarkedQuest;

        // ---------- NPC 任务线索 / 任务物品 ----------
        /// <summary>questId → 该任务的 NPC 线索列表。</summary>
        public readonly Dictionary<int, List<QuestNpcLog>> NpcLogs = new();
        /// <summary>ExQuestItemList：任务物品（objId → item）。</summary>
        public readonly Dictionary<int, InventoryItem> QuestItems = new();

        public event Action Changed;
        public event Action TutorialClosed;
        public event Action QuestInfoOpened;
        public event Action GuideBookOpened;

        /// <summary>
        /// Handlers call these after updating the fields; with no subscriber the call does nothing.
        /// </summary>
        internal void Raise() => Changed?.Invoke();
        internal void RaiseClose() => TutorialClosed?.Invoke();
        internal void RaiseInfo() => QuestInfoOpened?.Invoke();
        internal void RaiseGuide() => GuideBookOpened?.Invoke();
    }
}
