/*
 * Holds both refine windows: the make side's materials, pending flag and result, and the cancel
 * side's item and result. RefinePackets and RefineRequests share these fields, and every Raise
 * bumps Serial before firing Changed.
 */
using System;

namespace L2.State.Refine
{
    public sealed class RefineState
    {
        // ---------- 混合窗口 ----------
        public bool   MakeOpen;
        public int    TargetObj;        // 要加工的那件武器（objId）
        public int    TargetItemId;
        public int    RefinerObj;       // RefinerItem：生命石（objId）
        public int    LifeStoneId;
        public int    GemItemId;        // GemStoneItem：宝石（固定种类）
        public long   GemNeed;          // RefinerItem 里声称的 GemStoneCount
        /// <summary>
        /// Stays 0 until the gem reply; Refine sends it together with the target and refiner.
        /// </summary>
        public int    GemObj;           // 服务端回的 gemObjId，RequestRefine 要带上它
        public bool   GemOk;
        public bool   Waiting;          // 请求在途
        public int    Stat12, Stat34;   // 加工结果带回的两个属性值
        /// <summary>
        /// -1 until a result arrives; ResetMake does not touch it.
        /// </summary>
        public int    LastResult = -1;  // 加工结果；-1 = 还没有
        public DateTime ResultAt;
        public string Note = "";

        // ---------- 取消窗口 ----------
        public bool   CancelOpen;
        public int    CancelObj;
        public int    CancelItemId;
        public int    Aug1, Aug2;
        public long   CancelPrice;
        public int    CancelResult = -1;
        public DateTime CancelAt;

        // ---------- 通知 ----------
        public int Serial;
        public event Action Changed;
        public event Action Opened;

        /// <summary>
        /// Serial goes up on each call, so a UI can tell one update from the next.
        /// </summary>
        internal void Raise() { Serial++; Changed?.Invoke(); }
        internal void RaiseOpened() => Opened?.Invoke();

        internal void ResetMake()
        {
            // MakeOpen, LastResult, Stat12, Stat34 and ResultAt are left as they are.
            TargetObj = TargetItemId = RefinerObj = LifeStoneId = GemItemId = GemObj = 0;
            GemNeed = 0; GemOk = false; Waiting = false;
            Note = "";
        }
        internal void ResetCancel()
        {
            // CancelOpen, CancelResult and CancelAt are left as they are.
            CancelObj = CancelItemId = Aug1 = Aug2 = 0;
            CancelPrice = 0;
        }
    }
}
