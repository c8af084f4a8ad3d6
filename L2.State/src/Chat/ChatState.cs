/*
 * Holds recent chat lines and system messages in capped lists, oldest first, and raises the
 * matching event after each addition, with system messages rendered to text from their parameters
 * in order.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Chat
{
    public sealed class SmParam
    {
        public SmParamType Type;
        public string Text;
        public long Number;
        public int[] Numbers;
        /// <summary>
        /// Text takes precedence, then Numbers joined by commas, then Number, e.g. Numbers {1, 2}
        /// gives "1,2".
        /// </summary>
        public override string ToString() => Text ?? (Numbers != null ? string.Join(",", Numbers) : Number.ToString());
    }

    public sealed class SystemMessageInfo
    {
        public int Id;
        public readonly List<SmParam> Params = new List<SmParam>();
        /// <summary>
        /// Joins the parameters in list order with 、, each one rendered by SmParam.ToString; for
        /// example, Id 5 with a Text "a" parameter and a Number 3 parameter gives 系统讯息 5（a、3）.
        /// </summary>
        public override string ToString() => $"系统讯息 {Id}（{string.Join("、", Params)}）";
    }

    public sealed class ChatLine
    {
        public int ObjectId, Type;
        public string Name, Text;
    }

    public sealed class ChatState
    {
        public readonly List<ChatLine> Lines = new List<ChatLine>();
        public readonly List<SystemMessageInfo> Recent = new List<SystemMessageInfo>();
        public event Action<ChatLine> Said;
        public event Action<SystemMessageInfo> SystemMessage;

        internal void AddLine(ChatLine l)
        {
            Lines.Add(l);
            // Keeps the newest 100 lines. The oldest is dropped before Said fires.
            if (Lines.Count > 100) Lines.RemoveAt(0);
            // Handlers see Lines already trimmed, with the new line at the end.
            Said?.Invoke(l);
        }

        internal void Add(SystemMessageInfo m)
        {
            Recent.Add(m);
            // Keeps the newest 50 messages.
            if (Recent.Count > 50) Recent.RemoveAt(0);
            SystemMessage?.Invoke(m);
        }
    }
}
