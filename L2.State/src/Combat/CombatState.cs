/*
 * Defines the records for melee hits, attacks and deaths, and the CombatState event hub that
 * consumers subscribe to. Each static handler decodes one server packet in wire order. If the
 * object id is found in s.World.All, it updates that WorldObject and, except in Attack.Handle,
 * raises the world change event. It then raises the matching CombatState event whether or not the
 * object was known. CombatRequests goes the other way and builds outbound attack and restart-point
 * packets, which are sent through s.Net.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;
using L2.Net;
using L2.State;

namespace L2.State.Combat
{
    /// <summary>
    /// One swing's result, one target's worth. A multi-target attack arrives as a
    /// single packet carrying every target at once.
    /// </summary>
    public struct Hit
    {
        public int TargetId;
        public int Damage;
        /// <summary>Bit flags: <c>0x10</c> soulshot, <c>0x20</c> critical, <c>0x40</c> shield-defended, <c>0x80</c> miss.</summary>
        public int Flags;

        /// <summary>
        /// Each property tests a single bit of Flags, so several can hold at once; for example,
        /// Flags 0x30 makes both Soulshot and Critical true.
        /// </summary>
        public bool Soulshot { get { return (Flags & 0x10) != 0; } }
        public bool Critical { get { return (Flags & 0x20) != 0; } }
        public bool Shield { get { return (Flags & 0x40) != 0; } }
        public bool Miss { get { return (Flags & 0x80) != 0; } }
    }

    /// <summary>
    /// Hits is never empty once Attack.Handle has filled it, because the first hit is read before
    /// any optional extra hits.
    /// </summary>
    public sealed class AttackInfo
    {
        public int AttackerId;
        public int AttackerX, AttackerY, AttackerZ;
        public int TargetX, TargetY, TargetZ;
        public readonly List<Hit> Hits = new List<Hit>();
    }

    /// <summary>
    /// Each flag comes from one int read in field order in Die.Handle, and any nonzero value counts
    /// as true.
    /// </summary>
    public sealed class DeathInfo
    {
        public int ObjectId;
        public bool CanTeleport;
        public bool ToHideout;
        public bool ToCastle;
        public bool ToSiegeHq;
        public bool Sweepable;
        public bool FixedRes;
        public bool ToFortress;
    }

    /// <summary>
    /// Melee exchanges, combat mode, deaths, resurrections and failed actions.
    /// </summary>
    public sealed class CombatState
    {
        public event Action<AttackInfo> Attacked;
        public event Action<int, bool> CombatMode;
        public event Action<DeathInfo> Died;
        public event Action<int> Revived;
        public event Action ActionFailed;

        /// <summary>
        /// Each Raise helper checks for subscribers first, so a packet arriving with no listeners
        /// is simply dropped after the state update.
        /// </summary>
        internal void RaiseAttacked(AttackInfo a) { if (Attacked != null) { Attacked(a); } }
        internal void RaiseCombatMode(int id, bool on) { if (CombatMode != null) { CombatMode(id, on); } }
        internal void RaiseDied(DeathInfo d) { if (Died != null) { Died(d); } }
        internal void RaiseRevived(int id) { if (Revived != null) { Revived(id); } }
        internal void RaiseActionFailed() { if (ActionFailed != null) { ActionFailed(); } }
    }

    internal static class Attack
    {
        /// <summary>
        /// The wire layout is attacker id, first hit, attacker X/Y/Z, a 16-bit count of further
        /// hits, those hits, then target X/Y/Z; the reads must stay in exactly this order.
        /// </summary>
        public static void Handle(PacketReader r, GameSession s)
        {
            AttackInfo info = new AttackInfo();
            info.AttackerId = r.ReadD();
            info.Hits.Add(ReadHit(r));
            info.AttackerX = r.ReadD();
            info.AttackerY = r.ReadD();
            info.AttackerZ = r.ReadD();
            // The count excludes the first hit, so an attack on three targets carries extra = 2
            // and ends with three entries in Hits.
            int extra = r.ReadH();
            for (int i = 0; i < extra; i++)
            {
                info.Hits.Add(ReadHit(r));
            }
            info.TargetX = r.ReadD();
            info.TargetY = r.ReadD();
            info.TargetZ = r.ReadD();

            WorldObject attacker;
            // An attacker not yet in the world table is left alone, but the Attacked event still
            // fires below.
            if (s.World.All.TryGetValue(info.AttackerId, out attacker))
            {
                // Setting the destination equal to the reported position and clearing Moving pins
                // the attacker where it swung, and MoveSeq is bumped so this placement counts as a
                // new movement update.
                attacker.X = attacker.DestX = info.AttackerX;
                attacker.Y = attacker.DestY = info.AttackerY;
                attacker.Z = attacker.DestZ = info.AttackerZ;
                // The attacker's target is taken from the first hit only, even for multi-target
                // attacks.
                attacker.TargetId = info.Hits[0].TargetId;
                attacker.Moving = false;
                attacker.MoveSeq++;
                attacker.LastMoveKind = "Attack";
            }
            s.Combat.RaiseAttacked(info);
        }

        private static Hit ReadHit(PacketReader r)
        {
            Hit h = new Hit();
            h.TargetId = r.ReadD();
            h.Damage = r.ReadD();
            // Flags is read as a single byte, which is why only the low eight bits of Hit.Flags
            // are ever set.
            h.Flags = r.ReadC();
            return h;
        }
    }

    internal static class AutoAttackStart
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int id = r.ReadD();
            WorldObject o;
            // Only a known object gets InCombat set and a world change raised, while CombatMode
            // fires for any id.
            if (s.World.All.TryGetValue(id, out o))
            {
                o.InCombat = true;
                s.World.RaiseChanged(o);
            }
            s.Combat.RaiseCombatMode(id, true);
        }
    }

    internal static class AutoAttackStop
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int id = r.ReadD();
            WorldObject o;
            if (s.World.All.TryGetValue(id, out o))
            {
                o.InCombat = false;
                s.World.RaiseChanged(o);
            }
            s.Combat.RaiseCombatMode(id, false);
        }
    }

    internal static class Die
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            // Seven ints follow the object id, one per DeathInfo flag, in the order they are
            // assigned here.
            DeathInfo d = new DeathInfo();
            d.ObjectId = r.ReadD();
            d.CanTeleport = r.ReadD() != 0;
            d.ToHideout = r.ReadD() != 0;
            d.ToCastle = r.ReadD() != 0;
            d.ToSiegeHq = r.ReadD() != 0;
            d.Sweepable = r.ReadD() != 0;
            d.FixedRes = r.ReadD() != 0;
            d.ToFortress = r.ReadD() != 0;

            WorldObject o;
            if (s.World.All.TryGetValue(d.ObjectId, out o))
            {
                // Death also clears combat and movement, so a dead object is shown as neither
                // fighting nor walking.
                o.IsDead = true;
                o.InCombat = false;
                o.Moving = false;
                s.World.RaiseChanged(o);
            }
            s.Combat.RaiseDied(d);
        }
    }

    internal static class Revive
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int id = r.ReadD();
            WorldObject o;
            if (s.World.All.TryGetValue(id, out o))
            {
                // Revival clears only IsDead; InCombat and Moving keep whatever values they last
                // had.
                o.IsDead = false;
                s.World.RaiseChanged(o);
            }
            s.Combat.RaiseRevived(id);
        }
    }

    internal static class ActionFail
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            // The packet body is not read at all; the handler only fires the event.
            s.Combat.RaiseActionFailed();
        }
    }

    public static class CombatRequests
    {
        /// <summary>
        /// 0x01 Attack, carrying the player's own coordinates and the force flag.
        /// </summary>
        public static void Attack(GameSession s, int objectId, bool force = false)
        {
            PlayerObject me = s.World.Me;
            // Without the local player there are no coordinates to send, so the request is skipped
            // silently.
            if (me == null)
            {
                return;
            }
            // Layout is opcode 0x01, target object id, the player's own X, Y and Z, then one byte
            // set to 1 when force is requested and 0 otherwise.
            s.Net.Send(new PacketWriter()
                .C(0x01)
                .D(objectId)
                .D(me.X)
                .D(me.Y)
                .D(me.Z)
                .C(force ? 1 : 0)
                .ToArray());
        }

        /// <summary>
        /// 0x7D RequestRestartPoint.
        /// </summary>
        public static void RestartPoint(GameSession s, int pointType = 0)
        {
            // With the default pointType of 0, the packet is just the 0x7D opcode and a zero int.
            s.Net.Send(new PacketWriter().C(0x7D).D(pointType).ToArray());
        }
    }
}
