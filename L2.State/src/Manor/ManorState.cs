using System;
using System.Collections.Generic;
using L2.State.Items;
using L2.State.Siege;

namespace L2.State.Manor;

public sealed class SeedRow { public int Id, Level, Reward1, Reward2; public long Left, Start, Price; }
public sealed class CropRow { public int Id, Level, Reward1, Reward2, RewardType; public long Left, Start, Price; }
public sealed class SellCrop
{
    public int Obj, CropId, Level, Reward1, Reward2, Manor, RewardType;
    public long Left, Price, Mine;
}

/// <summary>The manor NPC dialogue: the seed shop, the crop sale list, the seed and crop boards and
/// flat text lines for the remaining pages. <c>Mode</c> tells which page is up; <c>Serial</c> bumps
/// on every change and is what a client polls instead of events.</summary>
public sealed class ManorState
{
    /// <summary>
    /// ManorPackets sets Mode as follows: 1 seed shop, 2 crop sale list, 3 seed board, 4 crop
    /// board, and 5, 6 and 7 the flat-line pages. ManorRequests.Close sets 0.
    /// </summary>
    public int Mode, ManorId, Serial;
    public long Money;
    public readonly Dictionary<int, string> Manors = new();
    public readonly List<(InventoryItem Item, long Price)> SeedShop = new();
    public readonly List<SellCrop> Sell = new();
    public readonly List<SeedRow> Seeds = new();
    public readonly List<CropRow> Crops = new();
    /// <summary>Flat lines for the remaining pages.</summary>
    public readonly List<string> Lines = new();
    public event Action? Changed;
    public event Action? Opened;

    internal void Raise() { Serial++; Changed?.Invoke(); }
    /// <summary>
    /// Open raises both Changed and Opened; Raise raises only Changed.
    /// </summary>
    internal void Open(int mode) { Mode = mode; Serial++; Changed?.Invoke(); Opened?.Invoke(); }
    /// <summary>
    /// Names from ExShowManorList come first; otherwise SiegeState.Castle supplies one.
    /// </summary>
    public string ManorName(int id) => Manors.TryGetValue(id, out var n) ? n : SiegeState.Castle(id);
}
