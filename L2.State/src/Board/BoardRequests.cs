/*
 * Sends the two outgoing board packets: one opens the board, the other submits a petition. A null
 * petition text is sent as an empty string.
 */
using L2.Net.Wire;

namespace L2.State.Board
{
    public static class BoardRequests
    {
        public static void Open(GameSession s) => s.Net.Send(new PacketWriter().C(0x5E).D(1).ToArray());
        public static void Petition(GameSession s, string text, int type)
            => s.Net.Send(new PacketWriter().C(0x89).S(text ?? "").D(type).ToArray());
    }
}
