/*
 * Tracks items lying on the ground, keyed by object id. Spawn and Drop build a GroundItem, and Add
 * stores it and fires Added. Get reads the picked-up object id, and Remove fires Removed only if
 * that id was tracked. Spawn leaves DropperId at 0.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

public sealed class GroundItem
{
    public int ObjectId;
    public int ItemId;
    public int X, Y, Z;
    public int DropperId;
    public long Count;
    public bool Stackable;
}

public sealed class GroundItemState
{
    public readonly Dictionary<int, GroundItem> All = new();

    public event Action<GroundItem>? Added;
    public event Action<int>? Removed;

    internal void Add(GroundItem g)
    {
        // The indexer overwrites, so a repeated object id replaces the old entry, and Added fires
        // again for it.
        All[g.ObjectId] = g;
        Added?.Invoke(g);
    }

    internal void Remove(int id)
    {
        // Unknown ids are ignored and raise no event.
        if (All.Remove(id))
        {
            Removed?.Invoke(id);
        }
    }
}

internal static class GroundItemPackets
{
    public static void Spawn(PacketReader r, GameSession s)
    {
        var g = new GroundItem
        {
            ObjectId = r.ReadD(),
            ItemId = r.ReadD(),
            X = r.ReadD(),
            Y = r.ReadD(),
            Z = r.ReadD(),
            Stackable = r.ReadD() != 0,
            Count = r.ReadQ(),
        };
        s.Ground.Add(g);
    }

    public static void Drop(PacketReader r, GameSession s)
    {
        // Same layout as Spawn but with the dropper id first.
        var g = new GroundItem
        {
            DropperId = r.ReadD(),
            ObjectId = r.ReadD(),
            ItemId = r.ReadD(),
            X = r.ReadD(),
            Y = r.ReadD(),
            Z = r.ReadD(),
            Stackable = r.ReadD() != 0,
            Count = r.ReadQ(),
        };
        s.Ground.Add(g);
    }

    public static void Get(PacketReader r, GameSession s)
    {
        // The leading int is skipped; only the item's object id is used.
        r.ReadD();
        int obj = r.ReadD();
        s.Ground.Remove(obj);
    }
}
