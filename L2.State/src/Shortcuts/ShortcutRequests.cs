/*
 * Builds client requests that change the server-side shortcut bar and sends them straight to the
 * session's connection, without touching the local ShortcutState.
 */
using L2.Net.Wire;

namespace L2.State.Shortcuts;

public static class ShortcutRequests
{
    public static void Register(GameSession s, ShortcutType type, int slot, int id, int level = 0)
    {
        // The slot uses the server numbering that Shortcut.Page and Shortcut.Index split at 12 per
        // page, and a constant 0 ends the packet.
        var w = new PacketWriter().C(0x3D).D((int)type).D(slot).D(id).D(level).D(0);
        s.Net.Send(w.ToArray());
    }

    public static void Delete(GameSession s, int slot) => s.Net.Send(new PacketWriter().C(0x3F).D(slot).ToArray());
}
