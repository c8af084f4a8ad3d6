/*
 * Applies the refine server packets to RefineState. The make flow goes in steps: ShowMake opens an
 * empty window, PutItem stores the target, PutRefiner stores the life stone and the gem it needs
 * and immediately asks to place that gem, PutGem marks the gem as placed, and Result records the
 * outcome and clears the materials. The cancel flow follows the same pattern with ShowCancel,
 * PutCancelItem and CancelResult.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Refine
{
    internal static class RefinePackets
    {
        // ---------- 混合 ----------

        public static void ShowMake(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.ResetMake();
            rs.LastResult = -1;
            rs.MakeOpen = true;
            rs.Raise();
            // Changed fires before Opened, so Opened listeners see the cleared state.
            rs.RaiseOpened();
        }

        /// <summary>ExPutItemResultForVariationMake：武器 / 生命石 / 宝石 三段。</summary>
        public static void PutItem(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            int objId = r.ReadD();
            int itemId = r.ReadD();
            r.ReadD();                  // itemType2
            // A new target clears the refiner and gem fields left from an earlier attempt.
            rs.ResetMake();
            rs.TargetObj = objId;
            rs.TargetItemId = itemId;
            rs.LastResult = -1;
            rs.Raise();
        }

        public static void PutRefiner(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.RefinerObj = r.ReadD();
            rs.LifeStoneId = r.ReadD();
            rs.GemItemId = r.ReadD();
            rs.GemNeed = r.ReadQ();
            r.ReadD();                  // 宝石售价
            rs.GemObj = 0;
            rs.GemOk = false;
            rs.Note = "";

            // 紧跟着就把宝石封上（没有宝石就没法加工）
            var gem = s.Inventory.FindByItemId(rs.GemItemId);
            // The gem is found by item id in the inventory. With GemNeed 20 and 15 owned, a note
            // is set and no request goes out; with 20 or more, RefineRequests.PutGem is sent with
            // the found object id.
            if (gem == null || gem.Count < rs.GemNeed)
                rs.Note = "需要的宝石不够（要 " + rs.GemNeed + " 个）";
            else
                RefineRequests.PutGem(s, gem.ObjectId);
            rs.Raise();
        }

        public static void PutGem(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.GemObj = r.ReadD();
            r.ReadD();                  // 宝石 itemId
            r.ReadQ();                  // 需要的数量
            r.ReadD();                  // 拥有的数量
            r.ReadD();                  // 售价
            r.ReadD();
            // GemOk is the flag RefineRequests.Refine needs before it sends.
            rs.GemOk = true;
            rs.Note = "";
            rs.Raise();
        }

        public static void Result(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.Stat12 = r.ReadD();
            rs.Stat34 = r.ReadD();
            int state = r.ReadD();
            rs.LastResult = state;
            rs.ResultAt = DateTime.UtcNow;
            // ResetMake also clears Waiting, so another refine can only be sent after new
            // materials are placed; MakeOpen, LastResult and the stats are kept.
            rs.ResetMake();             // 每次加工都要重新放料
            rs.Raise();
        }

        // ---------- 取消 ----------

        public static void PutCancelItem(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.CancelObj = r.ReadD();
            rs.CancelItemId = r.ReadD();
            rs.Aug1 = r.ReadD();
            rs.Aug2 = r.ReadD();
            rs.CancelPrice = r.ReadQ();
            r.ReadD();                  // itemType2
            // -1 marks that no cancel result has arrived yet for this item.
            rs.CancelResult = -1;
            rs.Raise();
        }

        public static void CancelResult(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.CancelResult = r.ReadD();
            rs.CancelAt = DateTime.UtcNow;
            // ResetCancel leaves CancelResult and CancelAt, so the result stays visible after the
            // item fields are cleared.
            rs.ResetCancel();
            rs.Raise();
        }

        public static void ShowCancel(PacketReader r, GameSession s)
        {
            RefineState rs = s.Refine;
            rs.ResetCancel();
            rs.CancelResult = -1;
            rs.CancelOpen = true;
            rs.Raise();
            rs.RaiseOpened();
        }
    }
}
