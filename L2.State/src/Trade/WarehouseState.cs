/*
 * Holds the open warehouse view and sends warehouse orders. List fills Kind, Adena and Items from
 * a packet, with the deposit flag chosen by the caller, and then fires Opened.
 */
namespace L2.State.Trade;

using L2.Net.Wire;
using L2.State.Items;

public sealed class WarehouseState
{
    public bool Deposit;
    public int Kind;
    public long Adena;
    public readonly List<InventoryItem> Items = new();
    public int Serial;

    public event Action? Opened;

    internal void RaiseOpened()
    {
        Serial++;
        Opened?.Invoke();
    }
}

internal static class WarehousePackets
{
    public static void List(PacketReader r, GameSession s, bool deposit)
    {
        var w = s.Warehouse;
        w.Deposit = deposit;
        w.Kind = r.ReadH();
        w.Adena = r.ReadQ();
        var cnt = r.ReadH();
        w.Items.Clear();
        for (var i = 0; i < cnt; i++)
        {
            var it = InventoryState.Read(r);
            // A trailing int after each item is read and discarded to keep the reader aligned.
            r.ReadD();
            w.Items.Add(it);
        }
        w.RaiseOpened();
    }
}

public static class WarehouseRequests
{
    public static void Send(GameSession s, bool deposit, IList<(int objectId, long count)> list)
    {
        // A deposit uses opcode 0x3B and a non-deposit uses 0x3C. Each entry is an object id
        // followed by a 64-bit count.
        var w = new PacketWriter().C(deposit ? 0x3B : 0x3C).D(list.Count);
        foreach (var (o, c) in list) w.D(o).Q(c);
        s.Net.Send(w.ToArray());
    }
}
