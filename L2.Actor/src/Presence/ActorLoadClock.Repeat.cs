/*
 * Adds up, for each kind of model load, the total milliseconds spent and the number of calls, and
 * formats all eight counters into one summary line.
 */
namespace L2.Actor.Presence
{
    // 量各类模型读档累计用掉多少毫秒、读了几次。
    public static class ActorLoadClock
    {
        public static long Npc, Race, Armor, Weapon;
        public static int NpcN, RaceN, ArmorN, WeaponN;
        public static string Text
        {
            get
            {
                return string.Format("NPC 模型 {0} 毫秒／{1} 次、种族模型 {2}／{3}、换装 {4}／{5}、武器 {6}／{7}",
                    Npc, NpcN, Race, RaceN, Armor, ArmorN, Weapon, WeaponN);
            }
        }
    }
}
