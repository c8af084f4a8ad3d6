/*
 * Sends learn-window requests that reuse the Type from the last received list, so they need
 * AcquireSkillPackets.List to have arrived first.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

public static class AcquireSkillRequests
{
    public static void Info(GameSession s, int id, int level)
        => s.Net.Send(new PacketWriter().C(0x73).D(id).D(level).D(s.Learn.Type).ToArray());

    public static void Learn(GameSession s, int id, int level)
    {
        var w = new PacketWriter().C(0x7C).D(id).D(level).D(s.Learn.Type);
        if (s.Learn.Type == 3)
            w.D(0);
        s.Net.Send(w.ToArray());
    }

    /// <summary>
    /// Closing is local only: no packet is sent, and the window reopens on the next list.
    /// </summary>
    public static void Close(GameSession s)
    {
        s.Learn.Open = false;
        s.Learn.Raise();
    }
}
