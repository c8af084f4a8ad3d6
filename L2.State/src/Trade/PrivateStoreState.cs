namespace L2.State.Trade;

using L2.Net.Wire;
using L2.State.Items;

/// <summary>
/// Holds only the most recent store list. Lines is replaced on every list and never merged.
/// </summary>
public sealed class PrivateStoreState
{
    public readonly List<StoreLine> Lines = new();
    public int StoreId;
    public bool Selling;
    public bool Package;
    public long MyMoney;
    public int Serial;

    public event Action? Opened;

    internal void RaiseOpened()
    {
        // Serial is increased before Opened fires, so handlers already see the new value.
        Serial++;
        Opened?.Invoke();
    }
}

public sealed class StoreLine
{
    public InventoryItem Item = null!;
    public long Price;
    public long RefPrice;
    /// <summary>У продающего: его предмет. У покупающего 0.</summary>
    public int MyObjectId;
    /// <summary>У покупающего: сколько он ещё хочет.</summary>
    public long Want;
}
