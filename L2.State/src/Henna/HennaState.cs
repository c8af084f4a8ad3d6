/*
 * Shared henna data. The list packets set Open, RemoveMode, Adena and List; item info sets Detail;
 * HennaInfo sets Bonus and Worn. Changed fires on every update, while Opened fires only when a
 * list packet opens the window.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Henna;

public sealed class HennaEntry
{
    public int Symbol;
    public int DyeItem;
    public long DyeCount;
    public long Fee;
    public bool Allowed;
}

public sealed class HennaDetail
{
    public bool Remove;
    public int Symbol;
    public int DyeItem;
    public long DyeCount;
    public long Fee;
    public long Adena;
    public bool Allowed;
    /// <summary>
    /// Before and After use the same index for each of the six stats.
    /// </summary>
    public readonly int[] Before = new int[6];
    public readonly int[] After = new int[6];
}

public sealed class HennaState
{
    public bool Open;
    public bool RemoveMode;
    public long Adena;
    public int Slots;
    public readonly List<HennaEntry> List = new();
    /// <summary>
    /// Holds signed values, so negative bonuses are kept.
    /// </summary>
    public readonly int[] Bonus = new int[6];
    public readonly List<int> Worn = new();
    public HennaDetail? Detail;

    public event Action? Changed;
    public event Action? Opened;

    internal void Raise() => Changed?.Invoke();
    internal void RaiseOpened() => Opened?.Invoke();
}
