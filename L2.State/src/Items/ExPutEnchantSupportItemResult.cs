/*
 * Stores the support item object id from the reply and raises Changed, without checking the value.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

internal static class ExPutEnchantSupportItemResult
{
    public static void Handle(PacketReader r, GameSession s)
    {
        EnchantItemState es = s.EnchantItem;
        es.SupportObj = r.ReadD();
        es.Raise();
    }
}
