/*
 * Handles the full inventory list and incremental updates. ItemList clears Items, reads count
 * records, sets Loaded and raises Changed, and asks for the window only when the show flag is set.
 * InventoryUpdate applies each record by object id, where change type 3 removes the item and any
 * other value inserts or replaces it.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

internal static class ItemList
{
    public static void Handle(PacketReader r, GameSession s)
    {
        bool show = r.ReadH() != 0;
        int count = r.ReadH();
        InventoryState inv = s.Inventory;
        inv.Items.Clear();
        for (int i = 0; i < count; i++)
        {
            InventoryItem it = InventoryState.Read(r);
            inv.Items[it.ObjectId] = it;
        }
        inv.Loaded = true;
        inv.RaiseChanged();
        if (show)
        {
            inv.RaiseOpenWindow(true);
        }
    }
}

internal static class InventoryUpdate
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int count = r.ReadH();
        InventoryState inv = s.Inventory;
        for (int i = 0; i < count; i++)
        {
            short mod = r.ReadH();
            InventoryItem it = InventoryState.Read(r);
            // The full record is read even for a removal, so the reader stays aligned on the next
            // entry.
            if (mod == 3)
            {
                inv.Items.Remove(it.ObjectId);
            }
            else
            {
                inv.Items[it.ObjectId] = it;
            }
        }
        inv.RaiseChanged();
    }
}
