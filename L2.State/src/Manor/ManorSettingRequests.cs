using System;
using L2.Net.Wire;

namespace L2.State.Manor;

public static class ManorSettingRequests
{
    /// <summary>RequestSetSeed / RequestSetCrop (0xD0, submode 3 / 4): count and price per row, in list
    /// order; crops add a reward byte per row.</summary>
    public static void Send(GameSession s, long[] amounts, long[] prices, int[] rewards)
    {
        var x = s.ManorSetting;
        // When there are no rows, nothing is sent.
        if (x.Rows.Count == 0) return;
        bool crops = x.Mode == 2;
        // The submode is 4 for crops and 3 for seeds, chosen from Mode.
        var w = new PacketWriter().C(0xD0).H(crops ? 4 : 3).D(x.ManorId).D(x.Rows.Count);
        for (int i = 0; i < x.Rows.Count; i++)
        {
            // Negative counts and prices go out as 0. The arrays are indexed by row and must be at
            // least Rows.Count long.
            w.D(x.Rows[i].Id).Q(Math.Max(0, amounts[i])).Q(Math.Max(0, prices[i]));
            if (crops) w.C(rewards[i]);
        }
        s.Net.Send(w.ToArray());
    }

    /// <summary>Closes the setting window client-side, so a server re-send re-opens it.</summary>
    public static void Close(GameSession s) { s.ManorSetting.Mode = 0; s.ManorSetting.Serial++; }
}
