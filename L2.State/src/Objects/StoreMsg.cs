/*
 * Sets a player's private store message by object id and raises Changed for that player.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    internal static class StoreMsg
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            string msg = r.ReadS();
            // The id and text are always read first; an unknown id, or one that is not a player,
            // is then ignored.
            if (!s.World.All.TryGetValue(objectId, out var o)) return;
            if (o is PlayerObject p) { p.StoreMsg = msg; s.World.RaiseChanged(p); }
        }
    }
}
