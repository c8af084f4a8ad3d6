/*
 * Try sends try-on requests for a list of item ids using the current preview ListId, and skips
 * empty lists. Close shuts the preview by clearing Worn locally and raising a change.
 */
namespace L2.State.Trade;

using L2.Net.Wire;

public static class PreviewRequests
{
    public static void Try(GameSession s, IList<int> itemIds)
    {
        if (itemIds.Count == 0) return;
        var w = new PacketWriter().C(0xC7).D(0).D(s.Preview.ListId).D(itemIds.Count);
        foreach (var id in itemIds) w.D(id);
        s.Net.Send(w.ToArray());
    }

    public static void Close(GameSession s)
    {
        s.Preview.Open = false;
        System.Array.Clear(s.Preview.Worn, 0, s.Preview.Worn.Length);   // 下次打开从自己的样子开始
        s.Preview.Raise();
    }
}
