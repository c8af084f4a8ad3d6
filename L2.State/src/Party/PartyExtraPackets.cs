/*
 * Wires party-side server packets into the session's PartyExtraState and sends the two
 * looting-rule requests. Register must run once per session before packets arrive, because each
 * handler is bound to an opcode on the session's GameClient. Every handler decodes its fields in
 * wire order, updates the shared state and then fires that state's events. The looting result also
 * writes into PartyState.
 */
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Party
{
    internal static class PartyExtraPackets
    {
        public static void Register(GameSession s)
        {
            GameClient c = s.Net;
            c.Register(0x3A, r => s.PartyExtra.RaiseJoin(r.ReadD()));
            c.Register(0xF4, r => Spelled(r, s));
            // Both extended opcodes carry the same layout, so one reader serves both. Each packet
            // upserts the pet by its object id.
            c.RegisterEx(0x18, r => PetWindow(r, s));
            c.RegisterEx(0x19, r => PetWindow(r, s));
            // Despawn: the two middle fields are read only to consume them, and the pet is dropped
            // by object id. Removing an unknown id does nothing but still raises Changed.
            c.RegisterEx(0x6A, r =>
            {
                int oid = r.ReadD();
                r.ReadD();
                r.ReadS();
                s.PartyExtra.Pets.Remove(oid);
                s.PartyExtra.Raise();
            });
            c.RegisterEx(0xBF, r => s.PartyExtra.RaiseLooting(r.ReadS(), r.ReadD()));
            c.RegisterEx(0xC0, r =>
            {
                PartyExtraState p = s.PartyExtra;
                p.LootingResult = r.ReadD();
                p.LootingType = r.ReadD();
                // The party's distribution rule is only replaced when the result field is nonzero.
                // Both states raise events because PartyState listeners also show the rule.
                if (p.LootingResult != 0) s.Party.Distribution = p.LootingType;
                p.Raise();
                s.Party.RaiseChanged();
            });
        }

        static void Spelled(PacketReader r, GameSession s)
        {
            r.ReadD();                      // playable
            int oid = r.ReadD();
            int n = r.ReadD();
            var list = new List<PartyBuff>();
            // Each entry is 4+2+4 = 10 bytes. The loop therefore stops early if the packet is
            // shorter than the count claims, instead of reading past the end.
            for (int i = 0; i < n && r.Remaining >= 10; i++)
            {
                var b = new PartyBuff();
                b.SkillId = r.ReadD();
                b.Level = r.ReadH();
                b.Seconds = r.ReadD();
                list.Add(b);
            }
            // Replaces the whole buff list for that member rather than merging, so a buff missing
            // from the packet disappears.
            s.PartyExtra.Buffs[oid] = list;
            s.PartyExtra.Raise();
        }

        static void PetWindow(PacketReader r, GameSession s)
        {
            var p = new PartyPet();
            p.ObjectId = r.ReadD();
            // Subtracts a fixed 1000000 from the raw id, so 1012345 is stored as 12345.
            p.NpcId = r.ReadD() - 1000000;
            p.SummonType = r.ReadD();
            p.OwnerId = r.ReadD();
            p.Name = r.ReadS();
            p.Hp = r.ReadD();
            p.MaxHp = r.ReadD();
            p.Mp = r.ReadD();
            p.MaxMp = r.ReadD();
            p.Level = r.ReadD();
            s.PartyExtra.Pets[p.ObjectId] = p;
            s.PartyExtra.Raise();
        }
    }

    public static class PartyExtraRequests
    {
        public static void ChangeLooting(GameSession s, int type)
        {
            // Extended packet 0xD0 with short sub-id 120 carries the requested rule type.
            // AnswerLooting below uses sub-id 121 with 1 or 0.
            s.Net.Send(new PacketWriter().C(0xD0).H(120).D(type).ToArray());
        }

        public static void AnswerLooting(GameSession s, bool yes)
        {
            s.Net.Send(new PacketWriter().C(0xD0).H(121).D(yes ? 1 : 0).ToArray());
        }
    }
}
