/*
 * Builds the refine and refine-cancel requests as extended packets, each gated on RefineState.
 * Most sends need the matching window open, and the make steps also need no refine pending.
 * CloseMake and CloseCancel only change local state and send nothing.
 */
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Refine
{
    /// <summary>
    /// ★ 豪华装备加工 / 加工取消。
    /// 客户端发包全是 0xD0 扩展包：
    ///   RequestTryToPutItemForVariation     sub 38  [objId]
    ///   RequestTryToPutIntensiveForVariation sub 39 [targetId][refinerId]
    ///   RequestTryToPutBonusForVariation    sub 40  [targetId][refinerId][gemId][count]
    ///   RequestRefine                       sub 65  [targetId][refinerId][gemId][count]
    ///   RequestTryToPutItemForVariationCancel sub 66 [objId]
    ///   RequestConfirmCancelItem            sub 67  [objId]
    /// </summary>
    public static class RefineRequests
    {
        /// <summary>
        /// Every request starts with the byte 0xD0 and then the 16-bit sub id.
        /// </summary>
        private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

        public static void PutTarget(GameSession s, int obj)
        {
            if (!s.Refine.MakeOpen || s.Refine.Waiting) return;
            s.Net.Send(Ex(38).D(obj).ToArray());
        }

        public static void PutRefiner(GameSession s, int obj)
        {
            RefineState rs = s.Refine;
            // A life stone can be placed only after the server has confirmed a target.
            if (!rs.MakeOpen || rs.TargetObj == 0 || rs.Waiting) return;
            s.Net.Send(Ex(39).D(rs.TargetObj).D(obj).ToArray());
        }

        public static void PutGem(GameSession s, int gemObj)
        {
            RefineState rs = s.Refine;
            // This method does not check MakeOpen or Waiting; RefinePackets.PutRefiner calls it
            // right after the server reports the life stone.
            if (rs.TargetObj == 0 || rs.RefinerObj == 0) return;
            // 宝石数量固定用服务端报的那个
            s.Net.Send(Ex(40).D(rs.TargetObj).D(rs.RefinerObj).D(gemObj).Q(rs.GemNeed).ToArray());
        }

        public static void Refine(GameSession s)
        {
            RefineState rs = s.Refine;
            if (!rs.MakeOpen || !rs.GemOk || rs.Waiting) return;
            // Waiting is set before sending and stays set until RefinePackets.Result or CloseMake
            // calls ResetMake.
            rs.Waiting = true;
            rs.Raise();
            // The gem count sent is GemNeed as the server reported it, not the count owned.
            s.Net.Send(Ex(65).D(rs.TargetObj).D(rs.RefinerObj).D(rs.GemObj).Q(rs.GemNeed).ToArray());
        }

        public static void CloseMake(GameSession s)
        {
            RefineState rs = s.Refine;
            rs.MakeOpen = false;
            rs.ResetMake();
            rs.Raise();
        }

        // ---------- 取消 ----------

        public static void PutCancelItem(GameSession s, int obj)
        {
            if (!s.Refine.CancelOpen) return;
            s.Net.Send(Ex(66).D(obj).ToArray());
        }

        public static void CancelRefine(GameSession s)
        {
            RefineState rs = s.Refine;
            // CancelObj is set only by RefinePackets.PutCancelItem, so the server must accept an
            // item first.
            if (!rs.CancelOpen || rs.CancelObj == 0) return;
            s.Net.Send(Ex(67).D(rs.CancelObj).ToArray());
        }

        public static void CloseCancel(GameSession s)
        {
            RefineState rs = s.Refine;
            rs.CancelOpen = false;
            rs.ResetCancel();
            rs.Raise();
        }
    }
}
