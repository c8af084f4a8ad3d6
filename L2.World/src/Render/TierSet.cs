using UnityEngine;

namespace L2.World.Render
{
    /// <summary>
    /// 一档画面显示等级的距离表（单位＝L2 世界单位，与 Unity 1:1）。每档一个固定实例，
    /// CrowdLod 靠比较引用判断档位换了没有，所以不要另外 new。
    /// </summary>
    public sealed class TierSet
    {
        public readonly string Name;
        /// <summary>线性雾的起点与终点；终点之外什么都看不见，载入/卸载与大件显隐都以它为准。</summary>
        public readonly float FogStart, FogEnd;
        /// <summary>淡入淡出带宽占该距离的比例：距离 1000、Band 0.2 → 在 900～1100 之间淡。</summary>
        public readonly float Band;
        /// <summary>包围半径小于这个的摆放物件算小件，按自身大小定视距（Static3DEnd）；其余跟着雾走。</summary>
        public readonly float SmallR;
        /// <summary>人物：加细模型、原版模型、剪影/照片、名字各自显示到多远。</summary>
        public readonly float CharFine, CharOrig, CharSil, CharName;
        /// <summary>同时以 3D 显示的人物上限（最近的先占）。</summary>
        public readonly int Max3D;

        internal TierSet(string name, float fogStart, float fogEnd, float band, float smallR,
                         float charFine, float charOrig, float charSil, float charName, int max3D)
        {
            Name = name; FogStart = fogStart; FogEnd = fogEnd; Band = band; SmallR = smallR;
            CharFine = charFine; CharOrig = charOrig; CharSil = charSil; CharName = charName; Max3D = max3D;
        }

        /// <summary>
        /// 小件的视距：半径 0 看到雾终点的 15%，随半径线性拉长，半径到 SmallR 时与大件一样到雾终点的 1.05 倍，
        /// 所以小件与大件在 SmallR 处接得上。Example: FogEnd 8000, SmallR 200, radius 20 → 1200 + 7200 × 0.1 = 1920.
        /// </summary>
        public float Static3DEnd(float radius)
            => Mathf.Lerp(FogEnd * 0.15f, FogEnd * 1.05f, radius / SmallR);
    }
}
