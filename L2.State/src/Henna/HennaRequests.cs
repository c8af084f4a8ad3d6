/*
 * Sends henna requests, choosing the draw or remove opcode from the RemoveMode set by the last
 * list packet. One writes an opcode plus one int. Confirm and Close both clear Open and Detail
 * locally, and Confirm does this after sending.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Henna;

public static class HennaRequests
{
    private static void One(GameSession s, int op, int v)
    {
        s.Net.Send(new PacketWriter().C(op).D(v).ToArray());
    }

    public static void Info(GameSession s, int symbol)
    {
        One(s, s.Henna.RemoveMode ? 113 : 196, symbol);
    }

    public static void Confirm(GameSession s, int symbol)
    {
        One(s, s.Henna.RemoveMode ? 114 : 111, symbol);
        s.Henna.Open = false;
        s.Henna.Detail = null;
        s.Henna.Raise();
    }

    public static void Close(GameSession s)
    {
        s.Henna.Open = false;
        s.Henna.Detail = null;
        s.Henna.Raise();
    }
}
