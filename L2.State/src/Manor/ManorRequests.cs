/*
 * Sends the manor trade requests built from ManorState data. BuySeeds takes its manor from the
 * ManorId stored by the last manor packet, while SellCrops takes each row's manor from the
 * SellCrop itself.
 */
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Manor;
public static class ManorRequests
{
    /// <summary>RequestBuySeed (0xC5): id and count per lot.</summary>
    public static void BuySeeds(GameSession s, IList<(int Id, long Count)> list)
    {
        // An empty order sends nothing.
        if (list.Count == 0) return;
        var w = new PacketWriter().C(0xC5).D(s.Manor.ManorId).D(list.Count);
        foreach (var (id, count) in list) w.D(id).Q(count);
        s.Net.Send(w.ToArray());
    }

    /// <summary>RequestProcureCrop (0xD0, submode 2): rows d d d q.</summary>
    public static void SellCrops(GameSession s, IList<SellCrop> list, IList<long> counts)
    {
        // counts is indexed in step with list, so it must have at least as many entries.
        if (list.Count == 0) return;
        var w = new PacketWriter().C(0xD0).H(2).D(list.Count);
        // Each row carries the crop's object id, its crop id and the manor it is sold to.
        for (int i = 0; i < list.Count; i++) w.D(list[i].Obj).D(list[i].CropId).D(list[i].Manor).Q(counts[i]);
        s.Net.Send(w.ToArray());
    }

    /// <summary>Closes the dialogue client-side.</summary>
    public static void Close(GameSession s) { s.Manor.Mode = 0; s.Manor.Raise(); }
}
