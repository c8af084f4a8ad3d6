/*
 * Static totals of milliseconds and call counts for NPC, race, armor and weapon model loading,
 * added to by the loaders themselves; Text formats all four into one log line.
 */
using L2.Data.Common;
using L2.Actor.Model;
using UnityEngine;


namespace L2.Actor.Presence
{
    /// <summary>
    /// 进场时的四口大锅：每一口累了多少毫秒（以及算了几次）。
    /// 一进图就有一批原型、换装模型同时涌到，一下全算完画面就卡一下。
    /// 数字放在这儿、四个地方自己加，最后丢一行日志说谁最贵。
    /// </summary>
    public static class ActorLoadClock
    {
        public static long Npc, Race, Armor, Weapon;
        public static int NpcN, RaceN, ArmorN, WeaponN;

        public static string Text =>
            $"NPC 模型 {Npc} 毫秒／{NpcN} 次、种族模型 {Race}／{RaceN}、换装 {Armor}／{ArmorN}、武器 {Weapon}／{WeaponN}";
    }
}
