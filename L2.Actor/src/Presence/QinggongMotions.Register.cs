/*
 * Register is where the generated table of jump motions goes. That table is art and is not in
 * the tree, so this blank placeholder fills nothing: Get answers null for every name and
 * ActorView takes its path for a missing motion.
 */
using System.Collections.Generic;

namespace L2.Actor.Presence;

public static partial class QinggongMotions
{
    /// <summary>轻功动作表（美术数据，缺）：留空，不填任何动作。</summary>
    static void Register(Dictionary<string, QinggongMotion> d)
    {
    }
}
