/*
 * Holds world extras outside the main object list: doors, static objects, server objects,
 * relations, fences, trigger and NPC states, and chair seats. Register binds packet ids on the
 * session's GameClient to lambdas that decode each packet into a WorldExtraState dictionary keyed
 * by id, then raise Changed. Rotation, fly and emitter packets are passed through as their own
 * events. Title, relation, rotation-stop, fly and chair packets also update a matching WorldObject
 * in the main world and raise its Changed. Entries are added or overwritten but never removed
 * here.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    /// <summary>门（<see cref="WorldExtraState"/>）。</summary>
    public sealed class DoorObject
    {
        /// <summary>
        /// Damage, Hp and MaxHp are only set by the full door-status packet; the short packet sets
        /// only DoorId.
        /// </summary>
        public int ObjectId, DoorId, Hp, MaxHp, Damage;
        public bool Closed = true, Enemy;
    }

    /// <summary>静态对象（<see cref="WorldExtraState"/>）。</summary>
    public sealed class StaticObject
    {
        public int StaticId, ObjectId, Type, MeshIndex, Hp, MaxHp, DamageGrade;
        public bool Targetable, Closed, Enemy, ShowHp;
    }

    /// <summary>关系（<see cref="WorldExtraState"/>）。</summary>
    public sealed class Relation
    {
        public int ObjectId, Value, Karma, PvpFlag;
        public bool AutoAttackable;
    }

    /// <summary>飞行技能的目的地（<see cref="WorldExtraState"/>）。</summary>
    public sealed class FlyEvent
    {
        /// <summary>
        /// Dest fields are the target and Org fields are the start point, read in that order from
        /// the packet.
        /// </summary>
        public int ObjectId, DestX, DestY, DestZ, OrgX, OrgY, OrgZ, Type;
    }

    /// <summary>栅栏（<see cref="WorldExtraState"/>）。</summary>
    public sealed class FenceObject
    {
        public int ObjectId, State, X, Y, Z, Width, Length;
    }

    internal static class WorldExtraPackets
    {
        /// <summary>
        /// Must be called once per session before packets arrive; every lambda captures the
        /// session's WorldExtraState and reads the stream in wire order.
        /// </summary>
        public static void Register(GameSession s)
        {
            GameClient n = s.Net;
            WorldExtraState w = s.WorldExtra;

            // 门
            n.Register(0x4C, r => { Door(w, r.ReadD()).DoorId = r.ReadD(); w.Raise(); });
            // Reads every field of the door in order and overwrites the door's status completely.
            n.Register(0x4D, r =>
            {
                DoorObject d = Door(w, r.ReadD());
                d.Closed = r.ReadD() != 0; d.Damage = r.ReadD(); d.Enemy = r.ReadD() != 0;
                d.DoorId = r.ReadD(); d.Hp = r.ReadD(); d.MaxHp = r.ReadD();
                w.Raise();
            });

            // 静态对象
            n.Register(0x9F, r =>
            {
                var o = new StaticObject
                {
                    StaticId = r.ReadD(), ObjectId = r.ReadD(), Type = r.ReadD(),
                    Targetable = r.ReadD() != 0, MeshIndex = r.ReadD(), Closed = r.ReadD() != 0,
                    Enemy = r.ReadD() != 0, Hp = r.ReadD(), MaxHp = r.ReadD(), ShowHp = r.ReadD() != 0, DamageGrade = r.ReadD()
                };
                // A fresh StaticObject replaces any earlier one with the same object id.
                w.Statics[o.ObjectId] = o; w.Raise();
            });

            // 服务端对象
            n.Register(0x92, r =>
            {
                // NpcId has the same 1000000 offset removed as in NpcInfo.
                var o = new ServerObject
                {
                    ObjectId = r.ReadD(), NpcId = r.ReadD() - 1000000, Name = r.ReadS(),
                    Attackable = r.ReadD() != 0, X = r.ReadD(), Y = r.ReadD(), Z = r.ReadD(), Heading = r.ReadD()
                };
                // Both speed floats are read only to move the reader forward.
                r.ReadF();                                          // mAtkSpd
                r.ReadF();                                          // mCastSpd
                o.CollisionRadius = r.ReadF(); o.CollisionHeight = r.ReadF();
                o.Hp = r.ReadD(); o.MaxHp = r.ReadD(); o.Type = r.ReadD(); o.Effects = r.ReadD();
                w.ServerObjects[o.ObjectId] = o; w.Raise();
            });

            // 玩家称号。
            n.Register(0xCC, r =>
            {
                int oid = r.ReadD();
                string title = r.ReadS();
                // Only players already in the world get the title; for other ids it is dropped.
                if (s.World.All.TryGetValue(oid, out WorldObject o) && o is PlayerObject p)
                { p.Title = title; s.World.RaiseChanged(p); }
            });

            // 关系变更。
            n.Register(0xCE, r => // S_RelationChanged
            {
                int k = r.ReadD();
                // Each entry is five 4-byte ints, 20 bytes, so the loop stops early when fewer
                // bytes remain than the count promises.
                for (int i = 0; i < k && r.Remaining >= 20; i++)
                {
                    var rel = new Relation { ObjectId = r.ReadD(), Value = r.ReadD(), AutoAttackable = r.ReadD() != 0, Karma = r.ReadD(), PvpFlag = r.ReadD() };
                    w.Relations[rel.ObjectId] = rel;
                    // Karma and PvP flag are copied onto a known player, and Changed is raised for
                    // it only when one of them differs.
                    if (s.World.All.TryGetValue(rel.ObjectId, out WorldObject o) && o is PlayerObject p)
                        if (p.Karma != rel.Karma || p.PvpFlag != rel.PvpFlag)
                        { p.Karma = rel.Karma; p.PvpFlag = rel.PvpFlag; s.World.RaiseChanged(p); }
                }
                // Raised once after the whole batch, even when the count is zero.
                w.Raise();
            });

            n.Register(0x7a, r => // S_StartRotating
            {
                // The four ints are passed through in wire order; nothing is stored.
                w.RaiseRotStart(r.ReadD(), r.ReadD(), r.ReadD(), r.ReadD());
            });
            n.Register(0x61, r => // S_FinishRotating
            {
                int id = r.ReadD(), heading = r.ReadD(), _unk = r.ReadD();
                w.RaiseRotStop(id, heading, _unk);
                // Only the heading of an object already in the world is updated.
                if (s.World.All.TryGetValue(id, out WorldObject o)) { o.Heading = heading; s.World.RaiseChanged(o); }
            });

            // 飞向
            n.Register(0xD4, r => // S_FlyToLocation
            {
                var f = new FlyEvent { ObjectId = r.ReadD(), DestX = r.ReadD(), DestY = r.ReadD(), DestZ = r.ReadD(), OrgX = r.ReadD(), OrgY = r.ReadD(), OrgZ = r.ReadD(), Type = r.ReadD() };
                w.RaiseFly(f);
                // The object jumps to the destination at once, with Moving cleared, MoveSeq bumped
                // and LastMoveKind set, so movement tracking sees a new, non-moving step.
                if (s.World.All.TryGetValue(f.ObjectId, out WorldObject o))
                { o.X = o.DestX = f.DestX; o.Y = o.DestY = f.DestY; o.Z = o.DestZ = f.DestZ; o.Moving = false; o.MoveSeq++; o.LastMoveKind = "FlyToLocation"; s.World.RaiseChanged(o); }
            });
            n.Register(0xED, r => // S_ChairSit
            {
                int id = r.ReadD();
                // Maps the sitter's id to the second int read; Sitting is set on the world object
                // only if it is known.
                w.SittingOn[id] = r.ReadD();
                w.Raise();
                if (s.World.All.TryGetValue(id, out WorldObject o)) { o.Sitting = true; s.World.RaiseChanged(o); }
            });
            // RegisterEx is used for this id and the others below instead of Register.
            n.RegisterEx(0x03, r => // 栅栏
            {
                var f = new FenceObject { ObjectId = r.ReadD(), State = r.ReadD(), X = r.ReadD(), Y = r.ReadD(), Z = r.ReadD(), Width = r.ReadD(), Length = r.ReadD() };
                w.Fences[f.ObjectId] = f; w.Raise();
            });
            n.Register(0xCF, r => // S_EventTrigger
            {
                int id = r.ReadD();
                // A single byte read as a flag: any non-zero value counts as true.
                w.EventTriggers[id] = r.ReadC() != 0;
                w.Raise();
            });
            n.RegisterEx(0x5D, r =>
            {
                // Passed straight to EmitterSpawned, first int as npc and second as pc; nothing is
                // stored.
                w.RaiseEmitter(r.ReadD(), r.ReadD());
            });
            n.RegisterEx(0xBE, r =>
            {
                int npc = r.ReadD();
                w.NpcStates[npc] = r.ReadD();
                w.Raise();
            });
            n.RegisterEx(0xDA, r =>
            {
                int id = r.ReadD();
                w.EventEffects[id] = r.ReadD();
                w.Raise();
            });
            n.RegisterEx(0xD9, r =>
            {
                int id = r.ReadD();
                w.Premium[id] = r.ReadC() != 0;
                w.Raise();
            });
        }

        /// <summary>
        /// Returns the existing door or adds a new one with only ObjectId set, so callers can write
        /// fields straight away.
        /// </summary>
        private static DoorObject Door(WorldExtraState w, int id)
        { return w.Doors.TryGetValue(id, out DoorObject o) ? o : (w.Doors[id] = new DoorObject { ObjectId = id }); }
    }

    /// <summary>
    /// Plain record filled by the server-object packet and kept in ServerObjects by object id.
    /// </summary>
    public sealed class ServerObject { public int ObjectId, NpcId, X, Y, Z, Heading; public bool Attackable; public string Name = ""; public int Hp, MaxHp, Type, Effects; public double CollisionRadius, CollisionHeight; }
    /// <summary>
    /// Shared by all packet lambdas in WorldExtraPackets; each event fires only when it has
    /// subscribers.
    /// </summary>
    public sealed class WorldExtraState
    {
        public readonly Dictionary<int, DoorObject> Doors = new Dictionary<int, DoorObject>();
        public readonly Dictionary<int, StaticObject> Statics = new Dictionary<int, StaticObject>();
public readonly Dictionary<int, ServerObject> ServerObjects = new Dictionary<int, ServerObject>();public readonly Dictionary<int, Relation> Relations = new Dictionary<int, Relation>();
        public readonly Dictionary<int, FenceObject> Fences = new Dictionary<int, FenceObject>();
        public readonly Dictionary<int, bool> EventTriggers = new Dictionary<int, bool>();
        /// <summary>
        /// Both dictionaries map an int id to the int value from the last packet for that id.
        /// </summary>
        public readonly Dictionary<int, int> NpcStates = new Dictionary<int, int>(), EventEffects = new Dictionary<int, int>();
        public readonly Dictionary<int, bool> Premium = new Dictionary<int, bool>();
        public readonly Dictionary<int, int> SittingOn = new Dictionary<int, int>();
        public event Action Changed;
        public event Action<int, int, int, int> RotationStarted;
        public event Action<int, int, int> RotationStopped;
        public event Action<FlyEvent> Flew;
        public event Action<int, int> EmitterSpawned;
        /// <summary>
        /// A single argument-free Changed covers every dictionary, so listeners re-read whatever
        /// they need.
        /// </summary>
        internal void Raise() { if (Changed != null) Changed(); }
        internal void RaiseRotStart(int o, int d, int side, int sp) { if (RotationStarted != null) RotationStarted(o, d, side, sp); }
        internal void RaiseRotStop(int o, int d, int sp) { if (RotationStopped != null) RotationStopped(o, d, sp); }
        internal void RaiseFly(FlyEvent f) { if (Flew != null) Flew(f); }
        internal void RaiseEmitter(int npc, int pc) { if (EmitterSpawned != null) EmitterSpawned(npc, pc); }
    }
}
