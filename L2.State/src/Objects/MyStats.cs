/*
 * Plain field holder for the local character's full stats, filled by UserInfo.Handle and reached
 * through the world's My property.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    /// <summary>
    /// 自己的完整角色数据。
    /// </summary>
    public sealed class MyStats
    {
        // ── 数值 ──
        public long Exp;
        public double ExpPct;
        public int Str, Dex, Con, Int, Wit, Men;
        public int Sp;
        public int CurLoad, MaxLoad;
        public int PAtk, AtkSpd, PDef, Evasion, Accuracy, Critical;
        public int MAtk, CastSpd, MDef;
        public int PvpFlag, Karma, RunSpd, WalkSpd;

        // ── 身份 ──
        public int ClanId, ClanCrest, AllyId;
        public int PkKills, PvpKills;
        public int RecLeft, RecHave;
        public int ClassId;
        public int MaxCp, CurCp;
        public int Fame, Vitality;
        public int PledgeClass, NameColor;
        public bool Noble, Hero, IsGm;
        public string Title = "";
        /// <summary>
        /// Holds 80 until a UserInfo packet reaches its inventory-limit field.
        /// </summary>
        public int InventoryLimit = 80;

        // ── 属性 ──
        public int AttackElement = -2;
        public int AttackElementValue;
        public readonly int[] DefenseElement = new int[6];

        // ── 装备 ──
        public readonly int[] PaperdollObjectId = new int[26];

        /// <summary>
        /// Raised by one at the end of each UserInfo parse, even when the tail fields failed, so
        /// readers can compare against a saved value to spot a refresh.
        /// </summary>
        public int Version;
    }
}
