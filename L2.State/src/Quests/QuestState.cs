/*
 * Holds the active quests as id and cond pairs, refilled as a whole by QuestPackets.List, with
 * Changed fired after each refill.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Quests
{
    public sealed class QuestEntry
    {
        public int Id;
        /// <summary>任务进度（cond）。</summary>
        public int Cond;
    }

    public sealed class QuestState
    {
        public const int Max = 40;

        public readonly List<QuestEntry> Active = new();
        public event Action Changed;

        /// <summary>
        /// Fired after every refill, even when the list came back empty.
        /// </summary>
        internal void RaiseChanged() => Changed?.Invoke();
    }
}
