/*
 * Parses one dye's detail for draw or remove mode into a new HennaDetail. This replaces
 * s.Henna.Detail and raises only Changed. The header is followed by six stat pairs.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Henna;

internal static class HennaItemInfo
{
    public static void Draw(PacketReader r, GameSession s) => Read(r, s, remove: false);
    public static void Remove(PacketReader r, GameSession s) => Read(r, s, remove: true);

    private static void Read(PacketReader r, GameSession s, bool remove)
    {
        var d = new HennaDetail
        {
            Remove = remove,
            Symbol = r.ReadD(),
            DyeItem = r.ReadD(),
            DyeCount = r.ReadQ(),
            Fee = r.ReadQ(),
            Allowed = r.ReadD() != 0,
            Adena = r.ReadQ(),
        };
        for (int i = 0; i < 6; i++)
        {
            // Each pair is interleaved: an int before-value, then a signed byte after-value.
            d.Before[i] = r.ReadD();
            d.After[i] = (sbyte)r.ReadC();
        }
        s.Henna.Detail = d;
        s.Henna.Raise();
    }
}
