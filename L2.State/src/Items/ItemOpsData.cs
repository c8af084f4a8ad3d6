/*
 * Holds item data beyond the inventory: storage limits, a cache of items linked by other players,
 * and seal and nickname-color popups. Register wires five handlers. The limits and seal handlers
 * raise Changed. Links are stored by object id and then LinkArrived fires. Other players'
 * equipment changes pass three ints to EquipChanged without storing anything. The nickname-color
 * handler stores the item id and fires NicknameColorOpen.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Items;

// ===== 特殊物品容量 ExStorageMax =====
public sealed class StorageLimits
{
    public int Inventory;
    public int Warehouse;
    public int ClanWarehouse;
    public int PrivateSell;
    public int PrivateBuy;
    public int DwarfRecipe;
    public int CommonRecipe;
    public int ExtraSlots;
    public int QuestItems;
}

public sealed class ItemExtraState
{
    /// <summary>
    /// The same instance is updated in place by each ExStorageMax packet.
    /// </summary>
    public readonly StorageLimits Limits = new();
    /// <summary>用于查看其他玩家物品的缓存（ObjectId → 物品）。</summary>
    public readonly Dictionary<int, InventoryItem> Links = new();
    public int XmasSealItem;
    public int NicknameColorItem;
    public event Action? Changed;
    public event Action<InventoryItem>? LinkArrived;
    public event Action<int, int, int>? EquipChanged;
    public event Action<int>? NicknameColorOpen;

    internal void Raise() => Changed?.Invoke();
    internal void RaiseLink(InventoryItem i) => LinkArrived?.Invoke(i);
    internal void RaiseEquip(int c, int o, int slot) => EquipChanged?.Invoke(c, o, slot);
    /// <summary>
    /// The item id is stored before the event fires, so handlers can read NicknameColorItem.
    /// </summary>
    internal void RaiseNickColor(int i) { NicknameColorItem = i; NicknameColorOpen?.Invoke(i); }
}

internal static class ItemExtraPackets
{
    public static void Register(GameSession s)
    {
        var net = s.Net;
        ItemExtraState st = s.ItemExtra;

        // 他人装备变化 SeeEquipmentChange
        net.Register(0x4B, r =>
        {
            // C# evaluates arguments left to right, so the three ints reach EquipChanged in packet
            // order.
            st.RaiseEquip(r.ReadD(), r.ReadD(), r.ReadD());
        });

        // ExStorageMax
        net.RegisterEx(0x2F, r =>
        {
            var l = st.Limits;
            // Nine ints are read in this fixed order, each overwriting the previous value.
            l.Inventory = r.ReadD();
            l.Warehouse = r.ReadD();
            l.ClanWarehouse = r.ReadD();
            l.PrivateSell = r.ReadD();
            l.PrivateBuy = r.ReadD();
            l.DwarfRecipe = r.ReadD();
            l.CommonRecipe = r.ReadD();
            l.ExtraSlots = r.ReadD();
            l.QuestItems = r.ReadD();
            st.Raise();
        });

        // ExDropItemLink
        net.RegisterEx(0x6C, r =>
        {
            // Same field order as InventoryState.Read but without the trailing 6-byte skip.
            var item = new InventoryItem
            {
                ObjectId = r.ReadD(),
                ItemId = r.ReadD(),
                Location = r.ReadD(),
                Count = r.ReadQ(),
                Type2 = r.ReadH(),
            };
            r.ReadH();                            // kind / changeType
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
            // Replaces any cached link with the same object id before listeners are told.
            st.Links[item.ObjectId] = item;
            st.RaiseLink(item);
        });

        // ShowXMasSealPopup
        net.Register(0xF8, r =>
        {
            // Stores the item id and raises the general Changed event rather than a dedicated one.
            st.XmasSealItem = r.ReadD();
            st.Raise();
        });

        // ExShowNickNameColorChange
        net.RegisterEx(0x83, r =>
        {
            st.RaiseNickColor(r.ReadD());
        });
    }
}
