/*
 * Applies attribute updates to one object from a packet holding an object id and a list of
 * key/value pairs. Keys 9 to 12 and 1 update the shared object. When that object is the player,
 * MyKey also copies each pair into MyStats. Changed fires once, after all pairs are read.
 */
namespace L2.State.Status;

using L2.Net.Wire;
using L2.State.Objects;

/// <summary>«Status update (hp, mp, exp, etc about myself)».</summary>
internal static class StatusUpdate
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var oid = r.ReadD();
        var cnt = r.ReadD();
        s.World.All.TryGetValue(oid, out var o);
        // Pairs are read even when the object is unknown, so the reader consumes the whole packet.
        for (var i = 0; i < cnt; i++)
        {
            var key = r.ReadD();
            var val = r.ReadD();
            if (o != null)
            {
                switch (key)
                {
                    case 9: o.CurHp = val; break;
                    case 10: o.MaxHp = val; break;
                    case 11: o.CurMp = val; break;
                    case 12: o.MaxMp = val; break;
                    // Level is stored only for player objects, and key 1 is skipped for any other
                    // kind.
                    case 1: if (o is PlayerObject pl) pl.Level = val; break;
                }
                if (o != null && o == s.World.Me) MyKey(s.World.My, key, val);
            }
        }
        if (o != null) s.World.RaiseChanged(o);
    }

    private static void MyKey(MyStats m, int key, int val)
    {
        switch (key)
        {
            case 2: m.Exp = val; break;
            case 3: m.Str = val; break;
            case 4: m.Dex = val; break;
            case 5: m.Con = val; break;
            case 6: m.Int = val; break;
            case 7: m.Wit = val; break;
            case 8: m.Men = val; break;
            case 13: m.Sp = val; break;
            case 14: m.CurLoad = val; break;
            case 15: m.MaxLoad = val; break;
            case 17: m.PAtk = val; break;
            case 18: m.AtkSpd = val; break;
            case 19: m.PDef = val; break;
            case 20: m.Evasion = val; break;
            case 21: m.Accuracy = val; break;
            case 22: m.Critical = val; break;
            case 23: m.MAtk = val; break;
            case 24: m.CastSpd = val; break;
            case 25: m.MDef = val; break;
            case 26: m.PvpFlag = val; break;
            case 27: m.Karma = val; break;
            case 33: m.CurCp = val; break;
            case 34: m.MaxCp = val; break;
        }
        // Version rises once per pair, even for keys with no case here, so three pairs raise it by
        // three.
        m.Version++;
    }
}
