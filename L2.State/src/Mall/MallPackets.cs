using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Mall;
internal static class MallPackets
{
    /// <summary>ExBR_ExtBalanceInfoPacket</summary>
    public static void Points(PacketReader r, GameSession s)
    {
        r.ReadD();
        s.Mall.Points = r.ReadQ();
        s.Mall.Raise();
    }

    private static void ReadList(PacketReader r, GameSession s, List<Product> into)
    {
        // The target list is cleared first, but products stay in ById with their earlier details.
        int n = r.ReadD(); into.Clear();
        for (int i = 0; i < n; i++)
        {
            var p = s.Mall.Get(r.ReadD());
            // Only category, price and flag are kept. The rest of each row is read and dropped so
            // the next row stays aligned.
            p.Category = r.ReadH(); p.Price = r.ReadD(); p.Flag = r.ReadD(); r.ReadD(); r.ReadD();
            r.ReadC(); r.ReadC(); r.ReadC(); r.ReadC(); r.ReadC(); r.ReadD(); r.ReadD();
            into.Add(p);
        }
    }

    /// <summary>The product list.</summary>
    public static void List(PacketReader r, GameSession s)
    {
        ReadList(r, s, s.Mall.List);
        s.Mall.RaiseOpened();
    }

    /// <summary>The recent purchase list.</summary>
    public static void RecentList(PacketReader r, GameSession s) { ReadList(r, s, s.Mall.Recent); s.Mall.Raise(); }

    /// <summary>Product info: item 0 carries the row's item, count, weight and tradable flag.</summary>
    public static void Info(PacketReader r, GameSession s)
    {
        var p = s.Mall.Get(r.ReadD());
        p.Price = r.ReadD();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            int item = r.ReadD(), count = r.ReadD(), w = r.ReadD(), tr = r.ReadD();
            // Only the first item row is kept; later rows are read just to consume the packet.
            if (i == 0) { p.ItemId = item; p.ItemCount = count; p.Weight = w; p.Tradable = tr != 0; }
        }
        p.HasInfo = true;
        s.Mall.Raise();
    }

    /// <summary>A purchase outcome: 1 ok, -1 no points, -4 no room, -7/-8 past sale time, -9/-11 not now, -10 wrong item. The balance is asked again after.</summary>
    public static void Bought(PacketReader r, GameSession s)
    {
        int r1 = r.ReadD();
        // Any code not listed here is shown with its raw number.
        s.Mall.LastResult = r1 == 1 ? "购买成功" : r1 == -1 ? "点数不够" : r1 == -4 ? "背包满了"
            : r1 == -7 || r1 == -8 ? "已经过了贩卖时间" : r1 == -9 || r1 == -11 ? "现在的状态不能购买" : r1 == -10 ? "商品的物品不对" : "商品不对（" + r1 + "）";
        s.Mall.Raise();
        // The balance is asked for after every outcome, success or not.
        MallRequests.Points(s);
    }
}
