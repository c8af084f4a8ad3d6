/*
 * Sends trade packets. Answer clears the pending request and raises the change before sending the
 * reply. Add addresses the item to the Partner stored by Start.
 */
namespace L2.State.Trade;

using L2.Net.Wire;

public static class TradeRequests
{
    public static void Request(GameSession s, int objId) =>
        s.Net.Send(new PacketWriter().C(0x1A).D(objId).ToArray());

    public static void Answer(GameSession s, bool yes)
    {
        s.Deal.AskFrom = 0;
        s.Deal.Raise();
        s.Net.Send(new PacketWriter().C(0x55).D(yes ? 1 : 0).ToArray());
    }

    public static void Add(GameSession s, int objId, long count) =>
        s.Net.Send(new PacketWriter().C(0x1B).D(s.Deal.Partner).D(objId).Q(count).ToArray());

    public static void Confirm(GameSession s, bool ok)
    {
        s.Net.Send(new PacketWriter().C(0x1C).D(ok ? 1 : 0).ToArray());
    }
}
