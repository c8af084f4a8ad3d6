/*
 * Tracks the enchant panel on the client and sends its requests. ChooseInventoryItem.Handle resets
 * the state, marks the panel open, stores the scroll ID, then raises Changed and Opened.
 * PutTarget, PutSupport and Enchant do nothing unless the panel is open and no enchant is waiting,
 * and PutSupport and Enchant also need a nonzero TargetObj. Cancel resets and raises Changed on
 * every call, but sends its packet only if the panel had been open.
 */
using System;

namespace L2.State.Items
{
    /// <summary>强化面板。服务端发 ChooseInventoryItem(带强化卷道具 ID)时打开;
    /// 选目标 / 支持卷 / 强化 / 取消都从这里发出。</summary>
    public sealed class EnchantItemState
    {
        public bool Open;
        public int ScrollItemId;          // 强化卷道具 ID
        public int TargetObj;             // 当前要强化的道具
        public int SupportObj;            // 支持卷 ID;0=无
        public bool Waiting;              // 已发强化请求,等结果
        public int LastResult = -1;       // -1 = 无结果
        public int Crystal;               // 销毁结果所得结晶 item ID
        public long CrystalCount;
        public DateTime ResultAt;

        public event Action Changed;
        public event Action Opened;
        internal void Raise() => Changed?.Invoke();
        internal void RaiseOpened() => Opened?.Invoke();
        /// <summary>
        /// Clears the panel, target, support and waiting flag but leaves LastResult, Crystal,
        /// CrystalCount and ResultAt as they were; ChooseInventoryItem sets LastResult to -1 itself
        /// right after calling this.
        /// </summary>
        internal void Reset() { Open = false; ScrollItemId = 0; TargetObj = SupportObj = 0; Waiting = false; }
    }

    public static class EnchantItemRequests
    {
        /// <summary>放上要强化的装备:先清台面(目标、支持卷、结果),再请求服务端确认。</summary>
        public static void PutTarget(GameSession s, int objId)
        {
            EnchantItemState st = s.EnchantItem;
            if (!st.Open || st.Waiting) return;
            // Zeroing TargetObj here makes PutSupport and Enchant refuse to act until TargetObj is
            // set again.
            st.TargetObj = 0; st.SupportObj = 0; st.LastResult = -1;
            st.Raise();
            // objId is only sent, not stored, so TargetObj stays 0 after this call.
            s.Net.Send(new L2.Net.Wire.PacketWriter().C(0xD0).H(0x4C).D(objId).ToArray());
        }

        public static void PutSupport(GameSession s, int objId)
        {
            EnchantItemState st = s.EnchantItem;
            if (!st.Open || st.TargetObj == 0 || st.Waiting) return;
            // The support object goes first, then the current target.
            s.Net.Send(new L2.Net.Wire.PacketWriter().C(0xD0).H(0x4D).D(objId).D(st.TargetObj).ToArray());
        }

        public static void Enchant(GameSession s)
        {
            EnchantItemState st = s.EnchantItem;
            if (!st.Open || st.TargetObj == 0 || st.Waiting) return;
            // Waiting is set before sending, so repeated Enchant, PutTarget or PutSupport calls
            // are ignored while the result is pending.
            st.Waiting = true;
            st.Raise();
            s.Net.Send(new L2.Net.Wire.PacketWriter().C(0x5F).D(st.TargetObj).ToArray());
        }

        public static void Cancel(GameSession s)
        {
            EnchantItemState st = s.EnchantItem;
            // Captured before Reset because Reset clears Open.
            bool was = st.Open;
            st.Reset();
            st.Raise();
            if (was) s.Net.Send(new L2.Net.Wire.PacketWriter().C(0xD0).H(0x4E).ToArray());
        }
    }

    internal static class ChooseInventoryItem
    {
        public static void Handle(L2.Net.Wire.PacketReader r, GameSession s)
        {
            EnchantItemState st = s.EnchantItem;
            // Resetting first drops any target, support or waiting flag left over from a previous
            // panel.
            st.Reset();
            st.Open = true;
            st.ScrollItemId = r.ReadD();
            st.LastResult = -1;
            st.Raise();
            st.RaiseOpened();
        }
    }
}
