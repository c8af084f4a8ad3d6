/*
 * Sorts skill ids into soulshot and spiritshot kinds using two fixed sets. CombatFx calls Kind to
 * choose which weapon glow to spawn.
 */
using System.Collections.Generic;

namespace L2.Actor.Effects
{
    // 魂弹/灵弹技能 id
    public static class ShotSkills
    {
        public const int Soul = 1;
        public const int Spirit = 2;

        private static readonly HashSet<int> _soul = new HashSet<int>
        {
            2039, 2150, 2151, 2152, 2153, 2154, 2033
        };

        private static readonly HashSet<int> _spirit = new HashSet<int>
        {
            2047, 2155, 2156, 2157, 2158, 2159, 2061,
            2160, 2161, 2162, 2163, 2164, 2008, 2009
        };

        /// <summary>
        /// Checks the soul set first and returns 0 for any id found in neither set.
        /// </summary>
        public static int Kind(int skillId)
        {
            if (_soul.Contains(skillId)) return Soul;
            if (_spirit.Contains(skillId)) return Spirit;
            return 0;
        }

        public static bool IsShot(int skillId)
        {
            return Kind(skillId) != 0;
        }
    }
}
