using System;
using System.Collections.Generic;

namespace L2.State.Manor;

/// <summary>One manor setting row: a seed in the seed window or a crop in the crop window; both
/// windows carry the same prices, so one shape serves.</summary>
public sealed class ManorSetRow
{
    public int Id, Level, Reward1, Reward2, Limit, RefPrice, MinPrice, MaxPrice;
    public long CurAmount, CurPrice, NextAmount, NextPrice;
    public int CurReward, NextReward;     // only the crop window carries those
}

public sealed class ManorSettingState
{
    /// <summary>1 seed window, 2 crop window, 0 closed. <c>ManorId</c> is the manor the server quotes,
    /// <c>Serial</c> bumps on every change.</summary>
    public int Mode, ManorId, Serial;
    /// <summary>
    /// Rows are kept in server order. ManorSettingRequests sends amounts and prices by the same
    /// index.
    /// </summary>
    public readonly List<ManorSetRow> Rows = new();
    public event Action? Opened;

    /// <summary>
    /// Serial is bumped before Opened fires, so pollers and listeners see the same change.
    /// </summary>
    internal void Open(int mode) { Mode = mode; Serial++; Opened?.Invoke(); }
}
