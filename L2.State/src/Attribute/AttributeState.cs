/*
 * Holds element-attribute state: the current and last-added element, the removable items with
 * their fees, and the fields for the enchant and remove dialogs. Handlers that are not in this
 * file fill these fields and then call Raise or RaiseOpened.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Attribute
{
    public sealed class AttributeState
    {
        public static readonly string[] Names = { "火", "水", "风", "地", "圣", "暗" };

        /// <summary>-1 表示未知。</summary>
        public int Element = -1, LastAdded = -1;

        public readonly List<(int ObjectId, long Fee)> Removable = new List<(int, long)>();

        public bool EnchantOpen;
        public int StoneItemId, MaxLevel;
        public DateTime ResultAt;

        public bool RemoveOpen;
        public int LastRemovedElement = -1, LastRemovedObj;
        public DateTime RemovedAt;

        /// <summary>每收到一次伺服器資料就加一，叫屬性面板的分頁才知道該不該重建。</summary>
        public int Serial;

        public event Action Changed, Opened;

        /// <summary>
        /// Serial is incremented before Changed fires, so every handler already sees the new value
        /// when it runs.
        /// </summary>
        internal void Raise() { Serial++; Changed?.Invoke(); }
        internal void RaiseOpened() => Opened?.Invoke();
    }
}
