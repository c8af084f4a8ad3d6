/*
 * Removes one object id from the world, the ground items and the vehicles, and raises the vehicle
 * event only if a vehicle was actually removed.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Objects
{
    internal static class DeleteObject
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            s.World.Remove(objectId);
            s.Ground.Remove(objectId);
            if (s.Vehicles.Vehicles.Remove(objectId)) s.Vehicles.Raise();
        }
    }
}
