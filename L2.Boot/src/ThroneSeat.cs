using UnityEngine;
using L2.Actor.Presence;
using L2.State;

namespace L2.Boot
{
    /// <summary>
    /// 王座坐姿：服务器说某人坐在某个静态道具上（WorldExtraState.SittingOn），就把他的身体摆到那个道具上、
    /// 朝道具的方向。坐下的动作由 ActorView 自己播（OnChair）；站起来以后 ActorView 按服务器的位置走回去。
    /// </summary>
    public sealed class ThroneSeat : MonoBehaviour
    {
        public GameSession S;
        public ActorDirector Dir;
        public ServerPropPick Props;

        /// <summary>
        /// Runs after ActorView.Update has placed every body, so the seat wins for this frame.
        /// ChangeWaitType takes an object out of SittingOn when it stands; only objects still sitting are seated.
        /// </summary>
        void LateUpdate()
        {
            if (S == null || Dir == null || Props == null) return;
            foreach (var kv in S.WorldExtra.SittingOn)
            {
                if (!S.World.All.TryGetValue(kv.Key, out var o) || !o.Sitting) continue;
                if (!Dir.Views.TryGetValue(kv.Key, out var v) || v == null) continue;
                if (!Props.Place(kv.Value, out var pos, out var rot)) continue;
                v.transform.position = pos;
                v.transform.rotation = rot;
            }
        }
    }
}
