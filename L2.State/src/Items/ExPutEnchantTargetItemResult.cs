/*
 * A reply of 0 resets the enchant state. Any other value becomes the target object id, and
 * LastResult is set to -1.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

internal static class ExPutEnchantTargetItemResult
{
    public static void Handle(PacketReader r, GameSession s)
    {
        EnchantItemState es = s.EnchantItem;
        int err = r.ReadD();
        if (err == 0)
        {
            es.Reset();
            es.Raise();
            return;
        }
        es.TargetObj = err;
        es.LastResult = -1;
        es.Raise();
    }
}
