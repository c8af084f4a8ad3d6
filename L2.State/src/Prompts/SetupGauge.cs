/*
 * Applies the cast-bar packet to the shared CastGauge and raises the prompt state's Changed event.
 * Packets aimed at another object are ignored once our character is known.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Prompts
{
    /// <summary>
    /// SetupGauge puts up the cast bar, for our own character only.
    /// </summary>
    internal static class SetupGauge
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int target = r.ReadD();
            int color = r.ReadD();
            int cur = r.ReadD();
            int max = r.ReadD();
            PlayerObject me = s.World.Me;
            if (me != null && target != me.ObjectId)
                return;
            CastGauge g = s.Prompt.Gauge;
            g.Color = color;
            g.CurrentMs = cur;
            // A zero or negative maximum falls back to the current time. Cur 2000 with max 0
            // starts the bar at 0.
            g.MaxMs = max > 0 ? max : cur;
            g.At = DateTime.UtcNow;
            s.Prompt.Raise();
        }
    }
}
