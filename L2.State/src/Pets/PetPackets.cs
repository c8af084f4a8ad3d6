/*
 * Decodes the summoned pet's packets into two views kept in step: PetInfo in the pet state, with
 * feeding, exp, weight and combat stats, and an NpcObject in the world, so the pet is drawn and
 * targetable. Info writes both from one packet and raises Appeared for a new world object,
 * otherwise Changed. Status refreshes only the vitals of the current pet. Delete drops it from
 * both places. Show only signals the UI to open the pet window.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Pets
{
    internal static class PetPackets
    {
        /// <summary>
        /// ExPetInfo. It carries a full Summon block, so the pet is placed in the
        /// world from the same packet.
        /// </summary>
        public static void Info(PacketReader r, GameSession s)
        {
            // The existing PetInfo is reused so fields this packet does not cover survive between
            // updates.
            PetInfo p = s.Pet.Pet ?? new PetInfo();
            p.Type = r.ReadD();
            int oid = r.ReadD();
            // A different object id means a new pet. The record starts fresh, keeping only the
            // type just read.
            if (p.ObjectId != 0 && p.ObjectId != oid) p = new PetInfo { Type = p.Type };
            p.ObjectId = oid;

            bool added;
            NpcObject pet = s.World.GetOrAdd<NpcObject>(oid, out added);
            pet.Kind = ObjectKind.Npc;

            // Same fixed 1000000 offset as party pets. A raw value of 1012345 becomes 12345.
            p.NpcId = r.ReadD() - 1000000;
            pet.NpcId = p.NpcId;
            pet.Attackable = r.ReadD() != 0;
            // Position and destination are set equal, together with Moving = false below, so the
            // pet appears standing where the packet places it.
            pet.X = pet.DestX = r.ReadD();
            pet.Y = pet.DestY = r.ReadD();
            pet.Z = pet.DestZ = r.ReadD();
            pet.Heading = r.ReadD();
            r.Skip(12);
            ReadSpeeds(r, pet);
            pet.RHand = r.ReadD();
            pet.Chest = r.ReadD();
            pet.LHand = r.ReadD();
            r.ReadC();
            pet.Running = r.ReadC() != 0;
            pet.InCombat = r.ReadC() != 0;
            p.Dead = pet.IsDead = r.ReadC() != 0;
            r.ReadC();
            r.ReadD();

            p.Name = r.ReadS();
            r.ReadD();              // title colour
            p.Owner = r.ReadS();
            // An empty name leaves the world object's existing name unchanged.
            if (!string.IsNullOrEmpty(p.Name)) pet.Name = p.Name;

            r.ReadD(); r.ReadD(); r.ReadD();
            p.Fed = r.ReadD();
            p.MaxFed = r.ReadD();
            // Vitals go into both the world object and PetInfo, so health bars in both views
            // agree.
            pet.CurHp = p.Hp = r.ReadD();
            pet.MaxHp = p.MaxHp = r.ReadD();
            pet.CurMp = p.Mp = r.ReadD();
            pet.MaxMp = p.MaxMp = r.ReadD();
            p.Sp = r.ReadD();
            p.Level = r.ReadD();
            p.Exp = r.ReadQ();
            p.ExpThis = r.ReadQ();
            p.ExpNext = r.ReadQ();
            p.Weight = r.ReadD();
            p.MaxLoad = r.ReadD();
            p.PAtk = r.ReadD();
            p.PDef = r.ReadD();
            p.MAtk = r.ReadD();
            p.MDef = r.ReadD();
            p.Accuracy = r.ReadD();
            p.Evasion = r.ReadD();
            p.Critical = r.ReadD();
            p.Speed = r.ReadD();
            p.AtkSpd = r.ReadD();
            p.CastSpd = r.ReadD();
            r.ReadD();
            r.ReadH(); r.ReadC(); r.ReadH(); r.ReadC();
            p.Soulshots = r.ReadD();
            p.Spiritshots = r.ReadD();

            s.Pet.Pet = p;
            pet.Moving = false;
            // The added flag from GetOrAdd decides which world event fires: Appeared for a new
            // object, Changed for one already known.
            if (added) s.World.RaiseAppeared(pet);
            else s.World.RaiseChanged(pet);
            s.Pet.RaiseChanged();
        }

        /// <summary>Each Info carries its own divisor before the speeds.</summary>
        static void ReadSpeeds(PacketReader r, WorldObject o)
        {
            int run = r.ReadD();
            int walk = r.ReadD();
            r.Skip(24);
            // The raw speeds are scaled by this divisor. For example, run 120 with 1.5 gives
            // RunSpeed 180. Zero or negative values are treated as 1 so speeds are never zeroed.
            double div = r.ReadF();
            r.ReadF();
            o.CollisionRadius = (float)r.ReadF();
            o.CollisionHeight = (float)r.ReadF();
            if (div <= 0) div = 1;
            o.RunSpeed = (int)System.Math.Round(run * div);
            o.WalkSpeed = (int)System.Math.Round(walk * div);
        }

        /// <summary>PetStatusUpdate: the quick-bar version, hp/mp/fed/level only.</summary>
        public static void Status(PacketReader r, GameSession s)
        {
            r.ReadD();
            int oid = r.ReadD();
            PetInfo p = s.Pet.Pet;
            // Packets for any other object id are ignored, and the rest of the body is left
            // unread.
            if (p == null || p.ObjectId != oid) return;
            r.ReadD(); r.ReadD(); r.ReadD();
            r.ReadS();
            p.Fed = r.ReadD();
            p.MaxFed = r.ReadD();
            p.Hp = r.ReadD();
            p.MaxHp = r.ReadD();
            p.Mp = r.ReadD();
            p.MaxMp = r.ReadD();
            p.Level = r.ReadD();
            p.Exp = r.ReadQ();
            p.ExpThis = r.ReadQ();
            p.ExpNext = r.ReadQ();

            WorldObject o;
            // The world object may be absent, for example after Delete. In that case only PetInfo
            // is updated.
            if (s.World.All.TryGetValue(oid, out o))
            {
                o.CurHp = p.Hp;
                o.MaxHp = p.MaxHp;
                o.CurMp = p.Mp;
                o.MaxMp = p.MaxMp;
            }
            s.Pet.RaiseChanged();
        }

        /// <summary>PetDelete, 0xB7.</summary>
        public static void Delete(PacketReader r, GameSession s)
        {
            r.ReadD();
            int oid = r.ReadD();
            // The PetInfo is cleared only if it is this pet. The world removal and Changed event
            // happen for any id.
            if (s.Pet.Pet != null && s.Pet.Pet.ObjectId == oid) s.Pet.Pet = null;
            s.World.Remove(oid);
            s.Pet.RaiseChanged();
        }

        /// <summary>PetStatusShow, 0xB1: asks for the pet window.</summary>
        public static void Show(PacketReader r, GameSession s)
        {
            s.Pet.RaiseShow();
        }
    }
}
