// GameTimeController / Seven Signs period / PartyMemberPosition.
using L2.Net.Wire;

namespace L2.State.Map;

internal static class MapPackets
{
    public static void Time(PacketReader r, GameSession s)
    {
        int minute = r.ReadD();
        // If the packet ends after the minute, the day speed defaults to 6.
        int daysPerDay = r.Remaining >= 4 ? r.ReadD() : 6;
        s.Map.SetTime(minute, daysPerDay);
    }
    /// <summary>
    /// The 16-bit value is masked and reduced by 256, so a raw 258 stores 2.
    /// </summary>
    public static void Ssq(PacketReader r, GameSession s) => s.Map.SevenSigns = (r.ReadH() & 0xFFFF) - 256;
    public static void PartyPos(PacketReader r, GameSession s)
    {
        int n = r.ReadD();
        s.Map.PartyPos.Clear();
        // Reading stops once fewer than 16 bytes remain, which is one entry of object id plus x,
        // y, z.
        for (int i = 0; i < n && r.Remaining >= 16; i++) s.Map.PartyPos[r.ReadD()] = (r.ReadD(), r.ReadD(), r.ReadD());
    }
}
