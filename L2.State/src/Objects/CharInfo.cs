/*
 * Decodes the packet that announces another player in view. Position comes first, then the object
 * id, which GetOrAdd uses to fetch or create the PlayerObject before the other fields are copied
 * onto it. Movement is reset so the object rests at the reported spot, and the speed block goes to
 * Speeds.Read. The trailing section is parsed only when at least two bytes remain. The last line
 * raises Appeared or Changed depending on whether the object was new.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    /// <summary>
    /// 其他玩家进入视野。
    /// </summary>
    internal static class CharInfo
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int x = r.ReadD(), y = r.ReadD(), z = r.ReadD();
            r.ReadD();                                   // vehicleObjId
            int objectId = r.ReadD();

            // isNew is kept until the end, where it picks the world event to raise.
            PlayerObject p = s.World.GetOrAdd<PlayerObject>(objectId, out bool isNew);
            p.Kind = ObjectKind.Player;
            // Setting the destination equal to the position, with Moving cleared, stops any
            // interpolation toward an old target.
            p.X = p.DestX = x; p.Y = p.DestY = y; p.Z = p.DestZ = z;
            p.Moving = false;

            p.Name = r.ReadS();
            p.Race = r.ReadD();
            p.Sex = r.ReadD();
            p.BaseClass = r.ReadD();

            for (int i = 0; i < 21; i++) p.PaperdollDisplay[i] = r.ReadD();

            r.Skip(84);
            r.Skip(8);

            p.PvpFlag = r.ReadD();
            p.Karma = r.ReadD();
            p.CastSpd = r.ReadD();
            r.ReadD();                                   // clanid
            r.ReadD();
            Speeds.Read(r, p);
            p.HairStyle = r.ReadD();
            p.HairColor = r.ReadD();
            p.Face = r.ReadD();
            p.Title = r.ReadS();

            r.Skip(16);
            p.Sitting = r.ReadC() == 0;
            p.Running = r.ReadC() != 0;
            p.InCombat = r.ReadC() != 0;
            p.IsDead = r.ReadC() != 0;
            r.ReadC();                                   // isInvisible
            r.ReadC();                                   // talking
            p.StoreType = r.ReadC();
            // A non-zero store type leaves StoreMsg alone, so a message set earlier by
            // StoreMsg.Handle survives.
            if (p.StoreType == 0) p.StoreMsg = "";

            // 包短的服务器不发就不读。
            if (r.Remaining >= 2)
            {
                // Count of 16-bit entries, each skipped unread; 3 entries skip 6 bytes.
                int items = r.ReadH();
                r.Skip(2 * items);
                r.ReadC(); r.ReadD();
                r.ReadC(); r.ReadH(); r.ReadD(); r.ReadD(); r.ReadD();
                p.WeaponEnchant = r.ReadC();
                r.ReadC(); r.ReadD();
                r.ReadC();
                p.Hero = r.ReadC() != 0;
                r.ReadC();                               // fishing
                r.Skip(12);                              // fishingX/Y/Z
                p.NameColor = r.ReadD();
                p.Heading = r.ReadD();
                r.ReadD(); r.ReadD();
                p.TitleColor = r.ReadD();
            }

            if (isNew) s.World.RaiseAppeared(p); else s.World.RaiseChanged(p);
        }
    }
}
