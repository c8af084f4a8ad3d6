/*
 * Keeps the pet's inventory in its own dictionary keyed by item object id, separate from the
 * player's inventory, while reusing InventoryState.Read to decode each item. List replaces the
 * contents and Update applies per-item changes. Both then bump Serial and raise Changed. The
 * request class sends give, take and use packets for pet items.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Pets
{
    /// <summary>
    /// What is in the pet's haversack. It rides the same item shapes as the
    /// account's own inventory, but is kept apart from it.
    /// </summary>
    public sealed class PetInventoryState
    {
        public readonly Dictionary<int, InventoryItem> Items = new Dictionary<int, InventoryItem>();
        /// <summary>
        /// Incremented on every Raise; observers compare it with a saved value to detect changes.
        /// </summary>
        public int Serial;
        public event Action Changed;

        internal void Raise()
        {
            Serial++;
            var c = Changed;
            if (c != null) c();
        }
    }

    internal static class PetInventoryPackets
    {
        public static void List(PacketReader r, GameSession s)
        {
            PetInventoryState p = s.PetInv;
            // A full list always starts from empty, so items the packet omits are dropped.
            p.Items.Clear();
            // The item count is a 16-bit value read before the items.
            int count = r.ReadH();
            for (int i = 0; i < count; i++)
            {
                InventoryItem it = InventoryState.Read(r);
                // Items are keyed by object id, so a repeated id in one packet keeps the last
                // copy.
                p.Items[it.ObjectId] = it;
            }
            p.Raise();
        }

        public static void Update(PacketReader r, GameSession s)
        {
            PetInventoryState p = s.PetInv;
            int count = r.ReadH();
            for (int i = 0; i < count; i++)
            {
                short change = r.ReadH();
                InventoryItem it = InventoryState.Read(r);
                // A change code of 3 removes by object id. Any other code adds or overwrites. The
                // item body is read either way so the reader stays aligned for the next entry.
                if (change == 3)
                    p.Items.Remove(it.ObjectId);
                else
                    p.Items[it.ObjectId] = it;
            }
            p.Raise();
        }
    }

    public static class PetInventoryRequests
    {
        /// <summary>GiveItemToPet, 0x95: this client's object id + count.</summary>
        public static void Give(GameSession s, int obj, long count)
        {
            // Zero or negative counts send nothing. Take below applies the same guard.
            if (count <= 0) return;
            s.Net.Send(new PacketWriter().C(0x95).D(obj).Q(count).ToArray());
        }

        /// <summary>PetGetItem, 0x2C.</summary>
        public static void Take(GameSession s, int obj, long count)
        {
            if (count <= 0) return;
            // Unlike Give, the pet-take packet ends with an extra zero int.
            s.Net.Send(new PacketWriter().C(0x2C).D(obj).Q(count).D(0).ToArray());
        }

        /// <summary>Feed and Soulshot/Spiritshot: RequestSummonItemUse, 0x94.</summary>
        public static void Use(GameSession s, int obj)
        {
            s.Net.Send(new PacketWriter().C(0x94).D(obj).ToArray());
        }
    }
}
