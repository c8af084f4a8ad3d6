/*
 * Applies an enchant outcome. Waiting is always cleared first. Result 2 resets the whole enchant
 * state. Any other result records the result, crystal and count with a UTC time, and clears the
 * target and support ids.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

internal static class EnchantResult
{
    public static void Handle(PacketReader r, GameSession s)
    {
        EnchantItemState es = s.EnchantItem;
        int result = r.ReadD();
        int crystal = r.ReadD();
        // The crystal count is optional and is 0 when fewer than 8 bytes remain.
        long count = r.Remaining >= 8 ? r.ReadQ() : 0L;

        es.Waiting = false;
        if (result == 2)
        {
            es.Reset();
            es.Raise();
            return;
        }

        es.LastResult = result;
        es.Crystal = crystal;
        es.CrystalCount = count;
        es.ResultAt = System.DateTime.UtcNow;
        es.TargetObj = 0;
        es.SupportObj = 0;
        es.Raise();
    }
}
