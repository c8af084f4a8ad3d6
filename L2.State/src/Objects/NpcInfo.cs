/*
 * Decodes an NPC or monster entering view into an NpcObject fetched or created by object id, with
 * speeds read through Speeds.Read, then raises Appeared for a new object or Changed for a known
 * one.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    /// <summary>
    /// NPC/怪物进入视野。
    /// 协议里 NPC 的 id 要加 1000000，这里还原成数表里的真实值。
    /// </summary>
    internal static class NpcInfo
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            NpcObject o = s.World.GetOrAdd<NpcObject>(objectId, out bool isNew);
            o.Kind = ObjectKind.Npc;
            o.NpcId = r.ReadD() - 1000000;
            o.Attackable = r.ReadD() != 0;
            o.X = o.DestX = r.ReadD();
            o.Y = o.DestY = r.ReadD();
            o.Z = o.DestZ = r.ReadD();
            o.Heading = r.ReadD();
            r.ReadD();                           // mAtkSpd
            o.CastSpd = r.ReadD();
            r.ReadD();                           // walkSpd
            Speeds.Read(r, o);
            o.RHand = r.ReadD(); o.Chest = r.ReadD(); o.LHand = r.ReadD();
            r.ReadC();                           // collision type
            o.Running = r.ReadC() != 0;
            o.InCombat = r.ReadC() != 0;
            o.IsDead = r.ReadC() != 0;
            // Only the first sighting records whether it spawned dead; later updates leave
            // SpawnedDead unchanged.
            if (isNew) o.SpawnedDead = o.IsDead;
            o.Moving = false;
            if (isNew) s.World.RaiseAppeared(o); else s.World.RaiseChanged(o);
        }
    }
}
