/*
 * Reads the shared speed block that both player and NPC packets embed, and stores effective speeds
 * and collision size on the object.
 */
using L2.Net.Wire;
using System;

namespace L2.State.Objects
{
    /// <summary>
    /// 速度段：runSpd walkSpd，跳过 24 字节，速度倍率、攻击倍率、碰撞半径、碰撞高度。
    /// </summary>
    internal static class Speeds
    {
        public static void Read(PacketReader r, WorldObject o)
        {
            int runSpd = r.ReadD();
            int walkSpd = r.ReadD();
            r.Skip(24);
            double baseSpd = r.ReadF();
            double mul = r.ReadF();
            // A zero or negative multiplier falls back to 1.
            o.AtkMul = mul > 0 ? (float)mul : 1f;
            o.CollisionRadius = (float)r.ReadF();
            o.CollisionHeight = (float)r.ReadF();
            // A non-positive base speed becomes 1, so raw speeds pass through unscaled.
            if (baseSpd <= 0) baseSpd = 1;
            // 四舍五入而非截断。
            o.RunSpeed = (int)System.Math.Round(runSpd * baseSpd);
            o.WalkSpeed = (int)System.Math.Round(walkSpd * baseSpd);
        }
    }
}
