/*
 * Decodes the local character's own info packet. Identity and position go onto the PlayerObject
 * that becomes World.Me, and detailed stats go into the MyStats instance at World.My. Some values,
 * such as cast speed, title, hero flag and speeds, are copied into both so other code can read
 * them from either. The later fields are read inside a try block, so earlier values survive a read
 * failure. It then bumps MyStats.Version, logs and raises Entered on the first packet, and always
 * raises Changed.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    /// <summary>
    /// 自己的角色出现在世界里。
    /// 位置在这里确定。
    /// </summary>
    internal static class UserInfo
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int x = r.ReadD(), y = r.ReadD(), z = r.ReadD();
            r.ReadD();                                   // heading
            int objectId = r.ReadD();

            WorldObjects w = s.World;
            // This is decided by Me being null and not by isNew, so only the first UserInfo of the
            // session counts as entering the world.
            bool newlyEntered = w.Me == null;
            PlayerObject self = w.GetOrAdd<PlayerObject>(objectId, out bool isNew);
            w.Me = self;
            self.Kind = ObjectKind.Player;
            self.X = self.DestX = x; self.Y = self.DestY = y; self.Z = self.DestZ = z;
            self.Moving = false;

            self.Name = r.ReadS();
            self.Race = r.ReadD(); self.Sex = r.ReadD(); self.BaseClass = r.ReadD();
            self.Level = r.ReadD();

            // The same MyStats instance is filled in place on every packet.
            MyStats m = w.My;
            m.Exp = r.ReadQ();
            m.ExpPct = r.ReadF();
            m.Str = r.ReadD(); m.Dex = r.ReadD(); m.Con = r.ReadD();
            m.Int = r.ReadD(); m.Wit = r.ReadD(); m.Men = r.ReadD();
            self.MaxHp = r.ReadD(); self.CurHp = r.ReadD();
            self.MaxMp = r.ReadD(); self.CurMp = r.ReadD();
            m.Sp = r.ReadD();
            m.CurLoad = r.ReadD(); m.MaxLoad = r.ReadD();
            r.ReadD();                                   // PAtkMod

            // Twenty-six item object ids are read first, then 26 display values, then 26
            // augmentation ids that are skipped unread.
            for (int i = 0; i < 26; i++)
            {
                int oid = r.ReadD();
                m.PaperdollObjectId[i] = oid;
            }
            for (int i = 0; i < 26; i++) self.PaperdollDisplay[i] = r.ReadD();
            r.Skip(26 * 4);                              // paperdollAugmentationId
            r.Skip(8);

            m.PAtk = r.ReadD(); m.AtkSpd = r.ReadD(); m.PDef = r.ReadD();
            m.Evasion = r.ReadD(); m.Accuracy = r.ReadD(); m.Critical = r.ReadD();
            // Cast speed is copied to the world object so it reads the same way as for other
            // players.
            m.MAtk = r.ReadD(); m.CastSpd = r.ReadD(); self.CastSpd = m.CastSpd;
            r.ReadD();                                   // atkSpeedPercentMul
            m.MDef = r.ReadD();
            m.PvpFlag = r.ReadD();
            m.Karma = r.ReadD();
            Speeds.Read(r, self);
            // Taken after Speeds.Read, so MyStats keeps the rounded and scaled values.
            m.RunSpd = self.RunSpeed; m.WalkSpd = self.WalkSpeed;

            self.HairStyle = r.ReadD();
            self.HairColor = r.ReadD();
            self.Face = r.ReadD();

            // A failure at any point keeps whatever was assigned before it; fields after that
            // point keep their earlier values.
            try
            {
                m.IsGm = r.ReadD() != 0;
                m.Title = r.ReadS();
                self.Title = m.Title;
                m.ClanId = r.ReadD();
                m.ClanCrest = r.ReadD();
                m.AllyId = r.ReadD();
                r.ReadD();                               // allyCrestId
                r.ReadD();                               // relation
                r.ReadC();                               // mountType
                self.StoreType = r.ReadC();
                r.ReadC();
                if (self.StoreType == 0) self.StoreMsg = "";

                m.PkKills = r.ReadD(); m.PvpKills = r.ReadD();

                // Count of 16-bit entries skipped unread.
                int cubes = r.ReadH();
                r.Skip(2 * cubes);

                r.ReadC();
                r.ReadD();
                r.ReadC();
                r.ReadD();
                m.RecLeft = r.ReadH();
                m.RecHave = r.ReadH();

                r.ReadD();
                m.InventoryLimit = r.ReadH();
                m.ClassId = r.ReadD();
                r.ReadD();
                m.MaxCp = r.ReadD(); m.CurCp = r.ReadD();
                self.WeaponEnchant = r.ReadC();
                r.ReadC();
                r.ReadD();
                m.Noble = r.ReadC() != 0;
                m.Hero = r.ReadC() != 0; self.Hero = m.Hero;
                r.ReadC();
                r.ReadD();
                r.ReadD();
                r.ReadD();
                m.NameColor = r.ReadD();
                r.ReadC();
                m.PledgeClass = r.ReadD();
                r.ReadD(); r.ReadD();
                r.ReadD();
                r.ReadD();
                // Elements are 16-bit values; six defense entries follow the attack pair.
                m.AttackElement = r.ReadH(); m.AttackElementValue = r.ReadH();
                for (int i = 0; i < 6; i++) m.DefenseElement[i] = r.ReadH();

                r.ReadD();                               // unknown1
                m.Fame = r.ReadD();
                r.ReadD();                               // unknown2
                m.Vitality = r.ReadD();
            }
            catch (System.Exception) { /* 末尾字段不确定，已知字段保留。 */ }

            // Runs even when the try block was cut short.
            m.Version++;

            // The log line and the Entered event fire once, on the first packet, before the
            // Changed raised below.
            if (newlyEntered)
            {
                s.Log($"进入世界：{self.Name} Lv{self.Level} @({x},{y},{z}) 血 {self.CurHp}/{self.MaxHp}");
                w.RaiseEntered();
            }
            w.RaiseChanged(self);
        }
    }
}
