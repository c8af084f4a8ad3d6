// ExShowSeedSetting and ExShowCropSetting: the seed and crop setting windows. The rows are
// submitted back with 0xD0 (submode 3 / 4), see ManorSettingRequests.
using L2.Net.Wire;

namespace L2.State.Manor;

/// <summary>
/// Fills ManorSettingState.Rows for the two setting windows.
/// </summary>
internal static class ManorSettingPackets
{
    public static void Seeds(PacketReader r, GameSession s)
    {
        var x = s.ManorSetting;
        x.ManorId = r.ReadD();
        x.Rows.Clear();
        int n = r.ReadD();
        for (int index = 0; index < n; index++)
        {
            var e = new ManorSetRow { Id = r.ReadD(), Level = r.ReadD() };
            r.ReadC(); e.Reward1 = r.ReadD();               // reward-1 type, item
            r.ReadC(); e.Reward2 = r.ReadD();               // reward-2 type, item
            // Only the seed window carries a reference price.
            e.Limit = r.ReadD(); e.RefPrice = r.ReadD(); e.MinPrice = r.ReadD(); e.MaxPrice = r.ReadD();
            e.CurAmount = r.ReadQ(); e.CurPrice = r.ReadQ();
            e.NextAmount = r.ReadQ(); e.NextPrice = r.ReadQ();
            x.Rows.Add(e);
        }
        // Mode 1 makes ManorSettingRequests.Send use submode 3 and omit the reward bytes.
        x.Open(1);
    }

    public static void Crops(PacketReader r, GameSession s)
    {
        var x = s.ManorSetting;
        x.ManorId = r.ReadD();
        x.Rows.Clear();
        int n = r.ReadD();
        for (int index = 0; index < n; index++)
        {
            var e = new ManorSetRow { Id = r.ReadD(), Level = r.ReadD() };
            r.ReadC(); e.Reward1 = r.ReadD();
            r.ReadC(); e.Reward2 = r.ReadD();
            // The dword skipped here sits where the seed window has its reference price, so
            // RefPrice stays 0 on crop rows.
            e.Limit = r.ReadD(); r.ReadD();
            e.MinPrice = r.ReadD(); e.MaxPrice = r.ReadD();
            // Crop rows add a reward byte after both the current and the next amount and price.
            e.CurAmount = r.ReadQ(); e.CurPrice = r.ReadQ(); e.CurReward = r.ReadC();
            e.NextAmount = r.ReadQ(); e.NextPrice = r.ReadQ(); e.NextReward = r.ReadC();
            x.Rows.Add(e);
        }
        x.Open(2);
    }
}
