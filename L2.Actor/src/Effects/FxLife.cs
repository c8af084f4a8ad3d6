/*
 * Ends an effect once Time.time reaches StopAt. It stops emission on every child particle system,
 * disables any FxFollow, and destroys the object After seconds later so live particles can finish.
 * On destruction it reports Proto to FxLibrary.Released.
 */
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 特效存活管理：粒子停发、跟随停掉、到时删掉。
    /// </summary>
    public sealed class FxLife : MonoBehaviour
    {
        /// <summary>粒子停发后等这么久再删——让尾巴放完。</summary>
        public float After = 1.0f;
        /// <summary>停发时刻（Time.time，秒）。</summary>
        public float StopAt;
        /// <summary>协议名——删除时让 FxLibrary 退一次保留，作废的才真删。</summary>
        public string Proto;
        private bool _stopped;

        private void OnDestroy()
        {
            FxLibrary.Released(Proto);
        }

        /// <summary>提前收：停发、跟随剪断、到点删除。</summary>
        public void StopNow()
        {
            StopAt = Time.time;
            // Running Update directly makes the stop happen in this call rather than on the next
            // frame. _stopped then keeps later frames from repeating it.
            Update();
        }
        private void Update()
        {
            if (_stopped || Time.time < StopAt) return;
            _stopped = true;
            // Passing true includes inactive children. StopEmitting leaves particles already alive
            // to play out during the After delay.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            var fol = GetComponent<FxFollow>();
            if (fol != null) fol.enabled = false;          // 不再跟随
            Destroy(gameObject, After);                    // 等尾巴放完再删
        }
    }
}
