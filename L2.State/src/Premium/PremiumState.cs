using System;
using System.Collections.Generic;

namespace L2.State.Premium
{
    public sealed class PremiumItem
    {
        public int Num;
        public int CharId;
        public int ItemId;
        public long Count;
        public string Sender = "";
    }

    public sealed class PremiumState
    {
        public bool HasGift;
        public bool ListOpen;
        /// <summary>
        /// Bumped on every Raise, so a view can compare it with the value it last drew and skip a
        /// redraw when nothing changed.
        /// </summary>
        public int Serial;
        public event Action Changed;
        public event Action Opened;
        internal void Raise()
        {
            // Serial changes before listeners run, so they see the new value.
            Serial++;
            var c = Changed;
            if (c != null) c();
        }

        /// <summary>
        /// Only on the closed-to-open transition. The packet is re-sent after every
        /// withdraw, so an account-wide "select all" would otherwise re-tick the rows
        /// the user had already unticked.
        /// </summary>
        internal void RaiseOpened()
        {
            var c = Opened;
            if (c != null) c();
        }

        public readonly List<PremiumItem> Items = new List<PremiumItem>();
    }
}
