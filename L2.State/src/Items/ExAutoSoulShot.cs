/*
 * Keeps the inventory's auto-shot set in step with server toggles and sends toggle requests.
 * Handle adds or removes the item id and then raises inventory Changed. Set semantics make a
 * repeated on or off message harmless. IsShot checks an id against a fixed set.
 */
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

public static class ExAutoSoulShot
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int itemId = r.ReadD();
        bool on = r.ReadD() != 0;
        if (on)
        {
            s.Inventory.AutoShots.Add(itemId);
        }
        else
        {
            s.Inventory.AutoShots.Remove(itemId);
        }
        s.Inventory.RaiseChanged();
    }

    public static void Request(GameSession s, int itemId, bool on)
    {
        // Subcode 13 under opcode 208, followed by the item id and 1 for on or 0 for off.
        PacketWriter w = new PacketWriter().C(208).H(13).D(itemId).D(on ? 1 : 0);
        s.Net.Send(w.ToArray());
    }

    public static bool IsShot(int itemId) => _ids.Contains(itemId);

    private static readonly HashSet<int> _ids = new() { 1835, 1463, 1464, 1465, 1466, 1467, 5789, 2509, 2510, 2511, 2512, 2513, 2514, 5790, 3947, 3948, 3949, 3950, 3951, 3952, 6645, 6646, 6647, 20332, 20333, 20334 };
}
