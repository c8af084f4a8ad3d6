using System;
using System.Collections.Generic;

namespace L2.State.Mall;

/// <summary>One mall product: its price, its first item row (id, count, weight, tradable) and a flag.</summary>
public sealed class Product
{
    public int Id, Category, Price, Flag, ItemId, ItemCount, Weight, Enchant;
    public bool Tradable;
    public bool InfoAsked, HasInfo;
}

public sealed class MallState
{
    public long Points;
    public readonly List<Product> List = new();    // the open category list, in server order
    public readonly List<Product> Recent = new();  // the recent purchase list
    public readonly Dictionary<int, Product> ById = new();
    public string LastResult = "";        // last purchase outcome shown in the shell
    public int Serial;    // bumps on every change; polled instead of listening to events
    public event Action? Opened;
    public event Action? Changed;

    internal void RaiseOpened()
    {
        Serial++;
        Opened?.Invoke();
    }
    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }

    /// <summary>Exchange list ids: the categories start at <c>ExFirst</c>, the recent list is <c>ExRecent</c>.</summary>
    public const int ExFirst = 990001101, ExLastCat = 990001108, ExRecent = 990001109;
    /// <summary>
    /// The range is inclusive: it covers categories 1 to 8 (ExFirst to ExLastCat) and the recent
    /// list.
    /// </summary>
    public static bool IsExchangeList(int listId) => listId >= ExFirst && listId <= ExRecent;

    /// <summary>A page of an exchange list: the category id rides in the list number.</summary>
    public void FromExchange(int listId, int page, bool last, List<(int Id, int Item, long Count, int Ench, long Price)> rows)
    {
        bool recent = listId == ExRecent;
        // Example: list 990001103 gives category 3. For ExRecent this would be 9, but recent rows
        // ignore it.
        int cat = listId - ExFirst + 1;
        var target = recent ? Recent : List;
        // Only page 1 or lower clears the list; later pages append, so a listing has to start from
        // page 1.
        if (page <= 1)
        {
            if (recent) Recent.Clear();
            else List.RemoveAll(x => x.Category == cat);
        }
        foreach (var (id, item, count, ench, price) in rows)
        {
            // Products are shared through ById, so one object may sit in List, Recent and the
            // dictionary at once.
            var p = Get(id);
            if (!recent) p.Category = cat;
            // Counts and prices above int.MaxValue are clamped to it, because Product holds ints.
            p.ItemId = item; p.ItemCount = (int)Math.Min(int.MaxValue, count);
            p.Enchant = ench;
            p.Price = (int)Math.Min(int.MaxValue, price);
            p.HasInfo = true;
            target.Add(p);
        }
        // The sort runs only after the first page, keeping categories grouped. Order within a
        // category may change.
        if (!recent && page <= 1) List.Sort((a, b) => a.Category.CompareTo(b.Category));
        // Listeners hear about the change only after the last page.
        if (last) Raise();
    }
    public Product Get(int id)
    {
        // An unknown id gets a new Product registered in ById.
        if (!ById.TryGetValue(id, out var p)) ById[id] = p = new Product { Id = id };
        return p;
    }
}
