/*
 * Reads private store listings into the shared store state and sends buy and sell orders. Both
 * list handlers clear Lines, read each item through InventoryState.Read followed by its price
 * fields, and then fire Opened. The sell list carries a package flag. The buy list instead carries
 * a per-line object id and wanted count, and forces Package to false.
 */
namespace L2.State.Trade;

using L2.Net.Wire;
using L2.State.Items;

internal static class PrivateStoreListSell
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var st = s.Store;
        st.StoreId = r.ReadD();
        st.Package = r.ReadD() != 0;
        st.MyMoney = r.ReadQ();
        st.Selling = true;
        var n = r.ReadD();
        s.Log($"摊位清单（卖）：摊主 {st.StoreId}、整套 {st.Package}、{n} 件");
        st.Lines.Clear();
        for (var i = 0; i < n; i++)
        {
            var item = InventoryState.Read(r);
            // Initializer members run in order, so Price is read before RefPrice, as the layout
            // needs.
            st.Lines.Add(new StoreLine { Item = item, Price = r.ReadQ(), RefPrice = r.ReadQ() });
        }
        st.RaiseOpened();
    }
}

internal static class PrivateStoreListBuy
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var st = s.Store;
        st.StoreId = r.ReadD();
        st.MyMoney = r.ReadQ();
        st.Selling = false;
        st.Package = false;
        var n = r.ReadD();
        st.Lines.Clear();
        for (var i = 0; i < n; i++)
        {
            var item = InventoryState.Read(r);
            st.Lines.Add(new StoreLine
            {
                Item = item,
                MyObjectId = r.ReadD(),
                Price = r.ReadQ(),
                RefPrice = r.ReadQ(),
                Want = r.ReadQ(),
            });
        }
        st.RaiseOpened();
    }
}

public static class StoreRequests
{
    public static void Buy(GameSession s, int storeId, IList<(int objectId, long count, long price)> list)
    {
        // The entry count is written before the entries, so an empty list sends a count of zero.
        var w = new PacketWriter().C(0x83).D(storeId).D(list.Count);
        foreach (var (o, c, p) in list) w.D(o).Q(c).Q(p);
        s.Net.Send(w.ToArray());
    }

    public static void Sell(GameSession s, int storeId, IList<(int objectId, int itemId, long count, long price)> list)
    {
        var w = new PacketWriter().C(0x9F).D(storeId).D(list.Count);
        // Each sell entry writes two zero shorts between the item id and the count.
        foreach (var (o, id, c, p) in list) w.D(o).D(id).H(0).H(0).Q(c).Q(p);
        s.Net.Send(w.ToArray());
    }
}
