/*
 * Keeps trade state in step with server packets. Ask stores who asked, and Start opens a trade
 * with the partner and the player's tradable items. The two Add handlers merge items into each
 * side's offer, the two Ok handlers set confirmations, and Done resets everything. Each handler
 * ends with Raise.
 */
namespace L2.State.Trade;

using L2.Net.Wire;
using L2.State.Items;

internal static class TradePackets
{
    public static void Ask(PacketReader r, GameSession s)
    {
        s.Deal.AskFrom = r.ReadD();
        s.Deal.Raise();
    }

    public static void Start(PacketReader r, GameSession s)
    {
        var t = s.Deal;
        t.Partner = r.ReadD();
        // Start clears the pending request along with any earlier offers and confirmations.
        t.AskFrom = 0;
        var cnt = r.ReadH();
        t.Mine.Clear();
        t.MyOffer.Clear();
        t.TheirOffer.Clear();
        t.MyOk = t.TheirOk = false;
        for (var i = 0; i < cnt; i++)
            t.Mine.Add(InventoryState.Read(r));
        t.Raise();
    }

    public static void OwnAdd(PacketReader r, GameSession s)
    {
        var cnt = r.ReadH();
        for (var i = 0; i < cnt; i++)
            TradeState.AddTo(s.Deal.MyOffer, TradeState.ReadTradeItem(r));
        // Any added item resets both confirmations, so each side must confirm again after an offer
        // changes.
        s.Deal.MyOk = s.Deal.TheirOk = false;
        s.Deal.Raise();
    }

    public static void OtherAdd(PacketReader r, GameSession s)
    {
        var cnt = r.ReadH();
        for (var i = 0; i < cnt; i++)
            TradeState.AddTo(s.Deal.TheirOffer, TradeState.ReadTradeItem(r));
        s.Deal.MyOk = s.Deal.TheirOk = false;
        s.Deal.Raise();
    }

    public static void OtherOk(PacketReader r, GameSession s)
    {
        s.Deal.TheirOk = true;
        s.Deal.Raise();
    }

    public static void OwnOk(PacketReader r, GameSession s)
    {
        s.Deal.MyOk = true;
        s.Deal.Raise();
    }

    public static void Done(PacketReader r, GameSession s)
    {
        var t = s.Deal;
        t.Partner = 0;
        t.Mine.Clear(); t.MyOffer.Clear(); t.TheirOffer.Clear();
        t.MyOk = t.TheirOk = false;
        t.Raise();
    }
}
