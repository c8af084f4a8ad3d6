/*
 * Holds the current trade: the pending requester, the partner, the player's tradable items, both
 * offers and both confirmations.
 */
namespace L2.State.Trade;

using L2.Net.Wire;
using L2.State.Items;

public sealed class TradeState
{
    public int AskFrom;
    public int Partner;
    public readonly List<InventoryItem> Mine = new();
    public readonly List<InventoryItem> MyOffer = new();
    public readonly List<InventoryItem> TheirOffer = new();
    public bool MyOk;
    public bool TheirOk;
    public int Serial;

    public event Action? Changed;

    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }

    internal static void AddTo(List<InventoryItem> list, InventoryItem it)
    {
        // Adding an item that is already offered adds to its count instead of creating a second
        // entry. Offering 5 and then 3 of object 42 gives one entry of 8.
        foreach (var o in list)
            if (o.ObjectId == it.ObjectId) { o.Count += it.Count; return; }
        list.Add(it);
    }

    internal static InventoryItem ReadTradeItem(PacketReader r)
    {
        // The fields around the kept values are read and dropped, and the 22-byte skip keeps the
        // reader aligned for the next item.
        r.ReadH();
        var it = new InventoryItem
        {
            ObjectId = r.ReadD(),
            ItemId = r.ReadD(),
            Count = r.ReadQ(),
            Type2 = r.ReadH(),
        };
        r.ReadH();
        it.BodyPart = r.ReadD();
        it.Enchant = r.ReadH();
        r.ReadH();
        r.ReadH();
        r.Skip(22);
        return it;
    }
}
