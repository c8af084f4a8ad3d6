/*
 * Inventory model keyed by object id, plus the auto-shot set and a Loaded flag. Read decodes the
 * fixed 68-byte item record that the inventory, GM item and warehouse handlers share. ItemList and
 * InventoryUpdate fill Items and call RaiseChanged. ItemRequests sends use and full-list requests.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

public sealed class InventoryItem
{
    public int ObjectId;
    public int ItemId;
    public int Location;
    public long Count;
    public int Type2;
    public bool Equipped;
    public int BodyPart;
    public int Enchant;
    public int Augmentation;
    public int Mana;
    public int Time;
    public int AttackElement;
    public int AttackElementPower;
    public readonly int[] ElementDefense = new int[6];

    /// <summary>
    /// For example, ItemId 100, Count 5, Enchant 3, equipped gives "#100×5 +3（穿着）", and with
    /// Enchant 0 and not equipped it gives "#100×5".
    /// </summary>
    public override string ToString()
    {
        string enchant = Enchant > 0 ? $" +{Enchant}" : "";
        string worn = Equipped ? "（穿着）" : "";
        return $"#{ItemId}×{Count}{enchant}{worn}";
    }
}

public sealed class InventoryState
{
    public const int AdenaId = 57;

    public readonly Dictionary<int, InventoryItem> Items = new();
    public readonly HashSet<int> AutoShots = new();
    public bool Loaded;

    public event Action? Changed;
    public event Action<bool>? OpenWindowRequested;

    /// <summary>
    /// Recomputed on each read by summing every entry with AdenaId, so several stacks add up. It is
    /// 0 when there are none.
    /// </summary>
    public long Adena
    {
        get
        {
            long total = 0L;
            foreach (InventoryItem it in Items.Values)
            {
                if (it.ItemId == AdenaId)
                {
                    total += it.Count;
                }
            }
            return total;
        }
    }

    /// <summary>
    /// Returns the first match in dictionary enumeration order. When several stacks share an id,
    /// which one is returned is not defined.
    /// </summary>
    public InventoryItem? FindByItemId(int itemId)
    {
        foreach (InventoryItem it in Items.Values)
        {
            if (it.ItemId == itemId)
            {
                return it;
            }
        }
        return null;
    }

    internal void RaiseChanged() => Changed?.Invoke();
    internal void RaiseOpenWindow(bool show) => OpenWindowRequested?.Invoke(show);

    /// <summary>
    /// Fields are read in wire order with three 16-bit fields skipped and 6 bytes dropped at the
    /// end, 68 bytes in all. That is the size callers check before calling.
    /// </summary>
    internal static InventoryItem Read(PacketReader r)
    {
        var item = new InventoryItem
        {
            ObjectId = r.ReadD(),
            ItemId = r.ReadD(),
            Location = r.ReadD(),
            Count = r.ReadQ(),
            Type2 = r.ReadH(),
        };
        r.ReadH();
        item.Equipped = r.ReadH() != 0;
        item.BodyPart = r.ReadD();
        item.Enchant = r.ReadH();
        r.ReadH();
        item.Augmentation = r.ReadD();
        item.Mana = r.ReadD();
        item.Time = r.ReadD();
        item.AttackElement = r.ReadH();
        item.AttackElementPower = r.ReadH();
        for (int i = 0; i < 6; i++)
        {
            item.ElementDefense[i] = r.ReadH();
        }
        r.Skip(6);
        return item;
    }
}

public static class ItemRequests
{
    public static void Use(GameSession s, int objectId)
    {
        // The object id is followed by a fixed int 0.
        s.Net.Send(new PacketWriter().C(25).D(objectId).D(0).ToArray());
    }

    public static void RequestList(GameSession s)
    {
        // A bare opcode byte with no payload.
        s.Net.Send(new byte[] { 20 });
    }
}
