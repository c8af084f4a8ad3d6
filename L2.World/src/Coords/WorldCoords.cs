using UnityEngine;
namespace L2.World.Coords
{
    /// <summary>
    /// L2 世界坐标 ⇄ Unity 坐标 转换
    ///
    /// L2 世界系（服务器数值）：
    ///   X 东（正）/ 西（负）
    ///   Y 南（正）/ 北（负）
    ///   Z 上空（正）/ 下地（负）
    ///
    /// Unity 系：X 右 / Y 上 / Z 前
    ///
    /// 映射：
    ///   Unity.X = L2.Y - OriginY   （L2 南 = Unity +X）
    ///   Unity.Y = L2.Z - OriginZ   （高度 1:1）
    ///   Unity.Z = L2.X - OriginX   （L2 东 = Unity +Z）
    /// </summary>
    public static class WorldCoords
    {
        /// <summary>L2 世界原点（由 SetOrigin 写入）。</summary>
        public static int OriginX;
        public static int OriginY;
        public static int OriginZ;

        /// <summary>
        /// Vectors converted earlier keep the old offset; reconvert after changing it.
        /// </summary>
        public static void SetOrigin(int x, int y, int z)
        {
            OriginX = x; OriginY = y; OriginZ = z;
        }

        /// <summary>L2 (x, y, z) → Unity Vector3。</summary>
        public static Vector3 ToUnity(int x, int y, int z)
        {
            return new Vector3(
                y - OriginY,    // Unity.X = L2 南正向
                z - OriginZ,    // Unity.Y = 高度
                x - OriginX     // Unity.Z = L2 东正向
            );
        }

        /// <summary>L2 (x, y, z) float/已存值 → Unity Vector3（用于已经是 float 的形参，避免重复转换）。</summary>
        public static Vector3 ToUnity(float x, float y, float z)
        {
            return new Vector3(
                y - OriginY,
                z - OriginZ,
                x - OriginX
            );
        }

        /// <summary>Unity 坐标 → L2（四舍五入为整数）。</summary>
        public static void FromUnity(Vector3 v, out int x, out int y, out int z)
        {
            // Reverses ToUnity's axis swap; rounding drops sub-unit fractions.
            x = Mathf.RoundToInt(v.z) + OriginX;
            y = Mathf.RoundToInt(v.x) + OriginY;
            z = Mathf.RoundToInt(v.y) + OriginZ;
        }

        /// <summary>L2 heading (0-65535) → Unity yaw (绕 Y 轴，度，0-360)</summary>
        public static float HeadingToYaw(int heading)
        {
            // Only the low 16 bits count, so headings wrap; 16384 gives 90°.
            return (heading & 0xFFFF) * 360f / 65536f;
        }

        /// <summary>Unity yaw → L2 heading</summary>
        public static int YawToHeading(float yaw)
        {
            // Repeat wraps negative yaw into 0–360; rounding near 360 can give 65536, which the
            // mask folds to 0 (359.999° → 65536 → 0).
            return Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) * 65536f / 360f) & 0xFFFF;
        }
    }

    /// <summary>
    /// 世界对象 Unity 对象标记组件，记录对应的 L2 服务器 ObjectId。
    /// </summary>
    public sealed class WorldObjectTag : MonoBehaviour
    {
        /// <summary>L2 服务器分配的对象 ID（玩家/NPC/Monster 共用）。</summary>
        public int ObjectId;
    }
}
