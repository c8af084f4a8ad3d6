// The manor NPC dialogue packets.
using System;
using L2.Net.Wire;
using L2.State.Items;
using L2.State.Siege;

namespace L2.State.Manor;

/// <summary>
/// Decodes the manor NPC dialogue packets into the shared ManorState. Each page handler clears the
/// collection it refills, reads a count and that many rows, then calls Open with the page number: 1
/// seed shop, 2 crop sale, 3 seed board, 4 crop board, 5 default info, 6 procure detail, 7 procure
/// sell list. Open sets Mode, bumps Serial and fires Changed and then Opened. List fills only the
/// manor-name map and calls Raise, so Mode stays as it was. The last three handlers turn rows into
/// text in the single Lines list, using an item-name function the caller supplies, so whichever of
/// them ran last owns Lines.
/// </summary>
internal static class ManorPackets
{
    /// <summary>ExShowManorList: manor id → name map.</summary>
    public static void List(PacketReader r, GameSession s)
    {
        // The map is cleared first so manors the server no longer lists do not linger; ManorName
        // falls back to SiegeState.Castle for ids missing here.
        var x = s.Manor; x.Manors.Clear();
        int n = r.ReadD();
        // The SiegeState castle name wins unless it equals the fallback text "城 " plus the id; in
        // that case the server's name is stored. If Castle(3) returns "城 3", the name from the
        // packet is kept.
        for (int i = 0; i < n; i++) { int id = r.ReadD(); string name = r.ReadS(); x.Manors[id] = SiegeState.Castle(id) != "城 " + id.ToString() ? SiegeState.Castle(id) : name; }
        x.Raise();
    }

    /// <summary>ExShowSeedInfo: the seed board — every seed (left, start, price, level, rewards).</summary>
    public static void SeedInfo(PacketReader r, GameSession s)
    {
        // The leading byte and the dword after the manor id are read only to keep the reader
        // aligned.
        var x = s.Manor; r.ReadC(); x.ManorId = r.ReadD(); r.ReadD();
        x.Seeds.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            var e = new SeedRow { Id = r.ReadD(), Left = r.ReadQ(), Start = r.ReadQ(), Price = r.ReadQ(), Level = r.ReadD() };
            // Each reward is a type byte, which is skipped, followed by an item id.
            r.ReadC(); e.Reward1 = r.ReadD(); r.ReadC(); e.Reward2 = r.ReadD();
            x.Seeds.Add(e);
        }
        x.Open(3);
    }

    /// <summary>ExShowCropInfo: the crop board.</summary>
    public static void CropInfo(PacketReader r, GameSession s)
    {
        var x = s.Manor; r.ReadC(); x.ManorId = r.ReadD(); r.ReadD();
        x.Crops.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            // Crop rows differ from seed rows only by a RewardType byte between Price and Level.
            var e = new CropRow { Id = r.ReadD(), Left = r.ReadQ(), Start = r.ReadQ(), Price = r.ReadQ(), RewardType = r.ReadC(), Level = r.ReadD() };
            r.ReadC(); e.Reward1 = r.ReadD(); r.ReadC(); e.Reward2 = r.ReadD();
            x.Crops.Add(e);
        }
        x.Open(4);
    }

    /// <summary>ExShowSellCropList: the crops we can sell, each with our own count.</summary>
    public static void SellCrops(PacketReader r, GameSession s)
    {
        // Unlike the two boards, this packet has no leading byte before the manor id.
        var x = s.Manor; x.ManorId = r.ReadD(); x.Sell.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            var e = new SellCrop { Obj = r.ReadD(), CropId = r.ReadD(), Level = r.ReadD() };
            r.ReadC(); e.Reward1 = r.ReadD(); r.ReadC(); e.Reward2 = r.ReadD();
            // After the rewards come the row's manor, the amount left, the price, the reward type
            // and Mine, the player's own count of that crop.
            e.Manor = r.ReadD(); e.Left = r.ReadQ(); e.Price = r.ReadQ(); e.RewardType = r.ReadC(); e.Mine = r.ReadQ();
            x.Sell.Add(e);
        }
        x.Open(2);
    }

    /// <summary>The seed shop: adena, then the seeds on sale with their prices.</summary>
    public static void BuySeed(PacketReader r, GameSession s)
    {
        var x = s.Manor;
        x.Money = r.ReadQ(); x.ManorId = r.ReadD(); x.SeedShop.Clear();
        // The count here is a 16-bit value, not a dword.
        int n = r.ReadH();
        // InventoryState.Read consumes one item record, and the price quad is read right after it.
        for (int i = 0; i < n; i++) { var it = InventoryState.Read(r); x.SeedShop.Add((it, r.ReadQ())); }
        x.Open(1);
    }

    // Procure detail: one item's rows, flattened to one line per manor.
    public static void ProcureDetail(PacketReader r, GameSession s, Func<int, string> name)
    {
        var x = s.Manor; int id = r.ReadD(); x.Lines.Clear();
        x.Lines.Add(name(id) + " 各庄园收购：");
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            int mid = r.ReadD(); long left = r.ReadQ(), price = r.ReadQ(); int rw = r.ReadC();
            // N0 adds group separators for the current culture, so 1234567 shows as "1,234,567"
            // under an English culture.
            x.Lines.Add(x.ManorName(mid) + "　剩 " + left.ToString("N0") + "　价 " + price.ToString("N0") + "　奖励 " + rw);
        }
        x.Open(6);
    }

    /// <summary>Procure sell list: adena, a skip, then the kept crops with their counts.</summary>
    public static void SellListProcure(PacketReader r, GameSession s, Func<int, string> name)
    {
        // The dword after the adena is skipped.
        var x = s.Manor; x.Money = r.ReadQ(); r.ReadD(); x.Lines.Clear();
        int n = r.ReadH();
        // Only the item id and the count are kept from each record; the other reads just advance
        // the reader.
        for (int i = 0; i < n; i++) { r.ReadH(); r.ReadD(); int id = r.ReadD(); long count = r.ReadQ(); r.ReadH(); r.ReadH(); r.ReadQ();
            x.Lines.Add(name(id) + " ×" + count.ToString("N0")); }
        x.Open(7);
    }

    /// <summary>
    /// Default seed and crop data, one text line per id, with both reward item ids also resolved
    /// through name.
    /// </summary>
    public static void DefaultInfo(PacketReader r, GameSession s, Func<int, string> name)
    {
        var x = s.Manor;
        r.ReadC(); x.Lines.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            int id = r.ReadD(), lv = r.ReadD(), seed = r.ReadD(), crop = r.ReadD();
            r.ReadC(); int r1 = r.ReadD(); r.ReadC(); int r2 = r.ReadD();
            x.Lines.Add(name(id) + "　Lv" + lv + "　种子 " + seed.ToString("N0") + "　作物 " + crop.ToString("N0") + "　奖励：" + name(r1) + "／" + name(r2));
        }
        x.Open(5);
    }
}
