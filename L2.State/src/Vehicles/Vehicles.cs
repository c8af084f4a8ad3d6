/*
 * Tracks boats, airships and the characters aboard them from server packets, with vehicles and
 * passengers keyed by id and created the first time a packet names them. Register installs one
 * handler per opcode on the session's network. Each handler writes fields in wire order and then
 * raises Changed. Hull position updates call Follow, which rewrites the absolute world position of
 * every passenger on that hull from the hull position plus the passenger's offset. Get-off packets
 * remove the passenger and place its world object at the global spot given. The airship teleport
 * list is stored apart and has its own event.
 */
using System;
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Vehicles
{
    // A boat or airship as the server sees it. Passengers refer to it by its
    // object id and keep coordinates relative to the hull.
    public sealed class Vehicle
    {
        public int  ObjectId;
        public int  X, Y, Z, Heading;
        public int  DestX, DestY, DestZ;
        public int  MoveSpeed, RotationSpeed;
        public int  State;                 // 0 when stopped
        /// <summary>
        /// Set only when V first creates the entry.
        /// </summary>
        public bool AirShip;

        // Airship only.
        public int  Captain, Helm;
        /// <summary>
        /// Read from ExAirShipInfo only.
        /// </summary>
        public int  Fuel, MaxFuel;
        /// <summary>
        /// Set by departure, start and move packets, and cleared by VehicleStart with state 0 and
        /// by an airship stop.
        /// </summary>
        public bool Moving;
    }

    // A character who is currently aboard. Coordinates are relative to the hull.
    public sealed class Passenger
    {
        /// <summary>
        /// Used to find the character's world object when Follow or GetOff moves it.
        /// </summary>
        public int  PlayerId;
        /// <summary>
        /// Follow moves a passenger only when this matches the vehicle being updated.
        /// </summary>
        public int  VehicleId;
        public int  X, Y, Z, Heading;
        public int  DestX, DestY, DestZ;
        public bool Moving;
    }

    // One destination offered by the airship teleport list.
    public sealed class AirTeleport
    {
        /// <summary>
        /// The value VehicleRequests.AirTeleport sends back to choose this destination.
        /// </summary>
        public int Index;
        public int Fuel;
        public int X, Y, Z;
    }

    public sealed class VehicleState
    {
        /// <summary>
        /// Entries are created by V, and nothing in this file removes them.
        /// </summary>
        public readonly Dictionary<int, Vehicle>   Vehicles   = new Dictionary<int, Vehicle>();
        /// <summary>
        /// Removed by the get-off handlers and created by P on any boarding or in-hull move.
        /// </summary>
        public readonly Dictionary<int, Passenger> Passengers = new Dictionary<int, Passenger>();

        // Populated from ExAirShipTeleportList.
        public readonly List<AirTeleport> Teleports = new List<AirTeleport>();

        /// <summary>
        /// The first value of the teleport list packet.
        /// </summary>
        public int TeleportDock;

        public event Action Changed;
        public event Action TeleportListOpen;
        /// <summary>
        /// Unlike the trade states, there is no serial; listeners rely on the event alone.
        /// </summary>
        internal void Raise() => Changed?.Invoke();
        internal void RaiseTeleports() => TeleportListOpen?.Invoke();

        internal Vehicle V(int id, bool air = false)
        {
            // Look up or create. The air flag only counts on creation, so a vehicle first seen
            // through a boat packet keeps AirShip false.
            if (!Vehicles.TryGetValue(id, out var v))
                Vehicles[id] = v = new Vehicle { ObjectId = id, AirShip = air };
            return v;
        }
        internal Passenger P(int id)
        {
            // Look up or create. A new passenger has VehicleId 0 until a packet sets it.
            if (!Passengers.TryGetValue(id, out var p)) Passengers[id] = p = new Passenger { PlayerId = id };
            return p;
        }
    }

    internal static class VehiclePackets
    {
        public static void Register(GameSession s)
        {
            // Captured once, so every handler below works on this session's vehicle state.
            var net = s.Net; var x = s.Vehicles;

            // ---- Boat ----------------------------------------------------
            net.Register(0x60, r =>   // VehicleInfo
            {
                // Raise comes before Follow, so vehicle listeners run first and passengers are
                // then moved to the new hull position.
                var v = x.V(r.ReadD());
                v.X = r.ReadD(); v.Y = r.ReadD(); v.Z = r.ReadD(); v.Heading = r.ReadD();
                x.Raise(); Follow(s, x, v.ObjectId);
            });
            net.Register(0x6c, r =>   // VehicleDeparture: speed changed, head for dest
            {
                // Departure gives speed, rotation and destination but no position, so passengers
                // are not moved.
                var v = x.V(r.ReadD());
                v.MoveSpeed = r.ReadD(); v.RotationSpeed = r.ReadD();
                v.DestX = r.ReadD(); v.DestY = r.ReadD(); v.DestZ = r.ReadD();
                v.Moving = true; x.Raise();
            });
            net.Register(0x6d, r =>   // VehicleCheckLocation: corrections while moving
            {
                var v = x.V(r.ReadD());
                v.X = r.ReadD(); v.Y = r.ReadD(); v.Z = r.ReadD(); v.Heading = r.ReadD();
                x.Raise(); Follow(s, x, v.ObjectId);
            });
            net.Register(0xC0, r =>   // VehicleStart
            {
                var v = x.V(r.ReadD());
                v.State = r.ReadD();
                // Moving comes straight from State: zero means stopped.
                v.Moving = v.State != 0; x.Raise();
            });
            net.Register(0x6e, r =>   // GetOnVehicle
            {
                // Boarding stores only the offset within the hull. The world object moves on the
                // next hull update that calls Follow.
                var p = x.P(r.ReadD());
                p.VehicleId = r.ReadD();
                p.X = r.ReadD(); p.Y = r.ReadD(); p.Z = r.ReadD();
                x.Raise();
            });
            net.Register(0x6f, r =>   // GetOffVehicle -> char ends at global loc
            {
                // The second value, the vehicle id, is read and dropped.
                int id = r.ReadD(); r.ReadD();
                int gx = r.ReadD(), gy = r.ReadD(), gz = r.ReadD();
                // The passenger is removed before GetOff, so a later Follow cannot carry the
                // object back onto the hull.
                x.Passengers.Remove(id);
                x.Raise(); GetOff(s, id, gx, gy, gz);
            });
            net.Register(0x7e, r =>   // MoveToLocationInVehicle: target in hull coords
            {
                // The destination comes before the current hull position in this packet.
                var p = x.P(r.ReadD());
                p.VehicleId = r.ReadD();
                p.DestX = r.ReadD(); p.DestY = r.ReadD(); p.DestZ = r.ReadD();
                p.X = r.ReadD(); p.Y = r.ReadD(); p.Z = r.ReadD();
                p.Moving = true; x.Raise();
            });
            // Stopping and validating share one layout, so both go through StopIn.
            net.Register(0x7f, r => StopIn(r, x, s));   // StopMoveInVehicle
            net.Register(0x80, r => StopIn(r, x, s));   // ValidateLocationInVehicle

            // ---- Airship -------------------------------------------------
            net.RegisterEx(0x60, r =>   // ExAirShipInfo
            {
                // The numbers 0x60, 0x6e and 0x6f reappear here under RegisterEx with airship
                // layouts. This V call marks new entries as airships.
                var v = x.V(r.ReadD(), true);
                v.X = r.ReadD(); v.Y = r.ReadD(); v.Z = r.ReadD(); v.Heading = r.ReadD();
                v.Captain = r.ReadD();
                v.MoveSpeed = r.ReadD(); v.RotationSpeed = r.ReadD();
                // 24 bytes between Helm and the fuel values are skipped.
                v.Helm = r.ReadD(); r.Skip(24);
                v.Fuel = r.ReadD(); v.MaxFuel = r.ReadD();
                x.Raise(); Follow(s, x, v.ObjectId);
            });
            net.RegisterEx(0x63, r =>   // ExGetOnAirShip
            {
                var p = x.P(r.ReadD());
                p.VehicleId = r.ReadD();
                p.X = r.ReadD(); p.Y = r.ReadD(); p.Z = r.ReadD();
                x.Raise();
            });
            net.RegisterEx(0x64, r =>   // ExGetOffAirShip
            {
                int id = r.ReadD(); r.ReadD();
                int gx = r.ReadD(), gy = r.ReadD(), gz = r.ReadD();
                x.Passengers.Remove(id);
                x.Raise(); GetOff(s, id, gx, gy, gz);
            });
            net.RegisterEx(0x65, r =>   // ExMoveToLocationAirShip
            {
                var v = x.V(r.ReadD(), true);
                v.DestX = r.ReadD(); v.DestY = r.ReadD(); v.DestZ = r.ReadD();
                // The destination comes first, then the current position; Follow is not called.
                v.X = r.ReadD(); v.Y = r.ReadD(); v.Z = r.ReadD();
                v.Moving = true; x.Raise();
            });
            net.RegisterEx(0x66, r =>   // ExStopMoveAirShip
            {
                var v = x.V(r.ReadD(), true);
                v.X = r.ReadD(); v.Y = r.ReadD(); v.Z = r.ReadD();
                // The heading is optional, and the earlier heading is kept when the packet ends
                // here.
                if (r.Remaining >= 4) v.Heading = r.ReadD();
                v.Moving = false; x.Raise(); Follow(s, x, v.ObjectId);
            });
            net.RegisterEx(0x6d, r =>   // ExMoveToLocationInAirShip
            {
                var p = x.P(r.ReadD());
                p.VehicleId = r.ReadD();
                p.DestX = r.ReadD(); p.DestY = r.ReadD(); p.DestZ = r.ReadD();
                // Only the destination and heading are read, so the current hull position stays as
                // it was.
                p.Heading = r.ReadD();
                p.Moving = true; x.Raise();
            });
            net.RegisterEx(0x6e, r => StopIn(r, x, s));   // ExStopMoveInAirShip
            net.RegisterEx(0x6F, r => StopIn(r, x, s));   // ExValidateLocationInAirShip

            // ExAirShipTeleportList: destinations offered for the airship.
            net.RegisterEx(0x9A, r =>
            {
                x.TeleportDock = r.ReadD();
                int n = r.ReadD();
                x.Teleports.Clear();
                // The loop also stops when fewer than 20 bytes, one entry of five 32-bit values,
                // remain. A count larger than the payload therefore ends early.
                for (int i = 0; i < n && r.Remaining >= 20; i++)
                    x.Teleports.Add(new AirTeleport {
                        Index = r.ReadD(), Fuel = r.ReadD(),
                        X = r.ReadD(), Y = r.ReadD(), Z = r.ReadD() });
                // Only TeleportListOpen fires, not Changed.
                x.RaiseTeleports();
            });
        }

        static void StopIn(PacketReader r, VehicleState x, GameSession s)
        {
            var p = x.P(r.ReadD());
            p.VehicleId = r.ReadD();
            p.X = r.ReadD(); p.Y = r.ReadD(); p.Z = r.ReadD(); p.Heading = r.ReadD();
            p.Moving = false;
            // Follow runs for the passenger's vehicle, so every passenger on that hull is placed
            // again, not just this one.
            x.Raise(); Follow(s, x, p.VehicleId);
        }

        // A passenger steps off to its own global spot. It is no longer riding, so
        // it must not be carried by later hull updates.
        static void GetOff(GameSession s, int id, int gx, int gy, int gz)
        {
            // A character not in the world is skipped. The caller has already removed it from
            // Passengers.
            if (!s.World.All.TryGetValue(id, out var o)) return;
            o.X = o.DestX = gx; o.Y = o.DestY = gy; o.Z = o.DestZ = gz;
            // Position and destination are set to the same point with Moving false, so the object
            // stands at the drop spot; MoveSeq is incremented.
            o.Moving = false; o.MoveSeq++; o.LastMoveKind = "GetOffVehicle";
            s.World.RaiseChanged(o);
        }

        // Passengers' world position is the vehicle's position plus their
        // position in the hull, so moving the hull moves the aboard copies with it.
        internal static void Follow(GameSession s, VehicleState x, int vehicleId)
        {
            // An unknown vehicle returns with nothing changed.
            if (!x.Vehicles.TryGetValue(vehicleId, out var v)) return;
            foreach (var p in x.Passengers.Values)
            {
                if (p.VehicleId != vehicleId) continue;
                if (!s.World.All.TryGetValue(p.PlayerId, out var o)) continue;
                // Example: a hull at (1000, 2000, -300) with a passenger offset of (10, -5, 20)
                // places the passenger at (1010, 1995, -280).
                o.X = o.DestX = v.X + p.X; o.Y = o.DestY = v.Y + p.Y; o.Z = o.DestZ = v.Z + p.Z;
                // Each placement is a jump rather than a walk: Moving is false, MoveSeq is
                // incremented and LastMoveKind is set to "Vehicle".
                o.Moving = false; o.MoveSeq++; o.LastMoveKind = "Vehicle";
                s.World.RaiseChanged(o);
            }
        }
    }

    /// <summary>
    /// The teleport request writes the value 4 before the chosen index.
    /// </summary>
    public static class VehicleRequests
    {
        // 0xD0/0x38: index into the teleport list.
        public static void AirTeleport(GameSession s, int index) =>
            s.Net.Send(new PacketWriter().C(0xD0).H(0x38).D(4).D(index).ToArray());
    }
}
