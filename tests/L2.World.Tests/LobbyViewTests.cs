using System;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;
using Xunit;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class LobbyViewTests : IDisposable
    {
        readonly TempData _data = new TempData();

        public LobbyViewTests() { Engine.Start(); WorldCoords.SetOrigin(0, 0, 0); }

        public void Dispose() => _data.Dispose();

        [Fact]
        public void Lobby_keeps_the_ground_and_the_objects_near_the_character_and_builds_them_over_ticks()
        {
            _data.Write("StaticMeshes/lobby/chair.glb", GlbWriter.Triangle("chair"));
            _data.Write("StaticMeshes/_BSP/floor.glb", GlbWriter.Triangle("floor"));
            _data.Write("Maps/Lobby01-选角.json", "{\"camera\":{\"l2\":[100,200,300],\"rotator\":[0,16384,0]},\"objects\":[" +
                "{\"file\":\"StaticMeshes/_BSP/floor.glb\",\"l2\":[90000,0,0],\"rot\":[0,0,0,1],\"scale\":[1,1,1]}," +
                "{\"file\":\"StaticMeshes/lobby/chair.glb\",\"l2\":[300,400,0],\"rot\":[0,0,0,1],\"scale\":[1,1,1]}," +
                "{\"file\":\"StaticMeshes/lobby/chair.glb\",\"l2\":[600,800,0],\"rot\":[0,0,0,1],\"scale\":[1,1,1]}," +
                "{\"file\":\"StaticMeshes/lobby/gone.glb\",\"l2\":[10,10,0],\"rot\":[0,0,0,1],\"scale\":[1,1,1]}]}");

            var v = LobbyView.Open(_data.Dir, "Lobby01-选角.json", 0, 0, 1000);
            Assert.Equal(new Vector3(200, 300, 100), v.CamPos);
            // the chair at distance 1000 is not inside radius 1000; the ground stays wherever it is
            Assert.Equal(3, v.Total);
            for (int i = 0; i < 20 && !v.Ready; i++) v.Tick();
            Assert.True(v.Ready);
            Assert.Equal(2, v.Placed);
            Assert.Equal(1, v.Failed);
            Assert.Equal(2 + 2, v.Root.GetComponentsInChildren<MeshFilter>(true).Length);   // 2 clones + 2 hidden prototypes
            Assert.Equal(2, v.Root.GetComponentsInChildren<MeshFilter>(false).Length);
            v.Close();
            Assert.Null(v.Root);
            Assert.Null(LobbyView.Open(_data.Dir, "Lobby02-建角.json"));
        }
    }
}
