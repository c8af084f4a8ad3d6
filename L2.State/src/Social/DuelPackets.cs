/*
 * Updates the session's duel state from incoming duel packets. Ready, Start and End record phases
 * 1, 2 and 3 through Set, along with the party flag and a UTC timestamp. UserInfo fills in stats
 * for each opponent, keyed by object id. Every handler ends with Raise, so listeners see a new
 * Serial.
 */
namespace L2.State.Social;

using L2.Net.Wire;

internal static class DuelPackets
{
    private static void Set(GameSession s, int phase, PacketReader r)
    {
        var du = s.Duel;
        du.PartyDuel = r.ReadD() != 0;
        du.Phase = phase;
        du.PhaseAt = DateTime.UtcNow;
        // Entering phase 1 wipes opponents left from an earlier duel before new UserInfo packets
        // arrive.
        if (phase == 1) du.Enemies.Clear();
        du.Raise();
    }

    public static void Ready(PacketReader r, GameSession s) => Set(s, 1, r);

    public static void Start(PacketReader r, GameSession s) => Set(s, 2, r);

    public static void End(PacketReader r, GameSession s)
    {
        Set(s, 3, r);
        s.Duel.Enemies.Clear();
        s.Duel.Raise();
    }

    public static void UserInfo(PacketReader r, GameSession s)
    {
        var name = r.ReadS();
        var oid = r.ReadD();
        var du = s.Duel;
        if (!du.Enemies.TryGetValue(oid, out var f))
        {
            f = new DuelFighter { ObjectId = oid };
            du.Enemies[oid] = f;
        }
        f.Name = name;
        f.ClassId = r.ReadD();
        f.Level = r.ReadD();
        f.Hp = r.ReadD();
        f.MaxHp = r.ReadD();
        f.Mp = r.ReadD();
        f.MaxMp = r.ReadD();
        f.Cp = r.ReadD();
        f.MaxCp = r.ReadD();
        // An entry for the player's own object id is dropped after reading, so Enemies holds only
        // other fighters. All fields are still read so the reader stays aligned.
        if (s.World.Me != null && oid == s.World.Me.ObjectId) du.Enemies.Remove(oid);
        du.Raise();
    }
}
