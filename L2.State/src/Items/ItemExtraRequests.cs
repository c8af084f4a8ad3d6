/*
 * Sends two extended requests under opcode 208: subcode 30 with an item object id, and subcode 79
 * with a color index, a title and the object id of the item used.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Items;

public static class ItemExtraRequests
{
    public static void ItemLink(GameSession s, int objectId)
    {
        s.Net.Send(new PacketWriter().C(208).H(30).D(objectId).ToArray());
    }

    public static void ChangeNicknameColor(GameSession s, int colorIndex, string title, int itemObjectId)
    {
        s.Net.Send(new PacketWriter()
            .C(208).H(79)
            .D(colorIndex).S(title).D(itemObjectId)
            .ToArray());
    }
}
