using System;
using L2.State;
using L2.State.Vehicles;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class VehicleViewTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly GameObject _host = new GameObject("船");

        public VehicleViewTests() { Engine.Start(); WorldCoords.SetOrigin(16384, 16384, 0); }

        public void Dispose() { Object.Destroy(_host); _data.Dispose(); }

        [Fact]
        public void A_ship_of_the_vehicle_state_is_built_from_hull_and_mast_and_glides_bobbing_toward_its_destination()
        {
            _data.Write("StaticMeshes/L2_ship_L01_S/L2_ship_L01_base.glb", GlbWriter.Triangle("hull"));
            _data.Write("StaticMeshes/L2_ship_L01_S/L2_ship_L01_mast.glb", GlbWriter.Triangle("mast"));
            using var net = new L2.Net.Game.GameClient();
            var session = new GameSession(net);
            session.Vehicles.Vehicles[500] = new Vehicle
            {
                ObjectId = 500, X = 16384, Y = 16384, Z = -50,
                Moving = true, MoveSpeed = 400, DestX = 16384 + 4000, DestY = 16384, DestZ = -50,
            };
            var ships = _host.AddComponent<VehicleView>();
            ships.ClientData = _data.Dir;
            ships.S = session;

            Engine.Frame();
            var ship = _host.transform.Find("船 500");
            Assert.NotNull(ship);
            Assert.NotNull(ship.Find("船身"));
            Assert.NotNull(ship.Find("船桅"));

            float start = Time.time;
            Assert.True(Engine.FramesUntil(() => Time.time - start > 0.3f));
            WorldCoords.FromUnity(ship.localPosition, out int x, out int y, out int z);
            // east at 400 per second; the hull rides the swell at most 4 above or below its height
            Assert.InRange(x, 16384 + 100, 16384 + 400);
            Assert.Equal(16384, y);
            Assert.InRange(z, -54, -46);
            // heading east: L2 +x is Unity +z
            Vector3 facing = ship.localRotation * Vector3.forward;
            Assert.Equal(1f, facing.z, 2);
        }
    }
}
