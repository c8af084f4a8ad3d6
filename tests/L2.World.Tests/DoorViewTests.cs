using System;
using L2.State;
using L2.State.Objects;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class DoorViewTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly GameObject _host = new GameObject("门");

        public DoorViewTests() { Engine.Start(); WorldCoords.SetOrigin(16384, 16384, 0); }

        public void Dispose() { Object.Destroy(_host); _data.Dispose(); }

        [Fact]
        public void Doors_of_a_loaded_block_stand_where_the_server_state_says()
        {
            string id = Guid.NewGuid().ToString("N");
            _data.Write("StaticMeshes/gate" + id + "/door.glb", GlbWriter.Triangle("door"));
            _data.Write("StaticMeshes/gate" + id + "/door_broken.glb", GlbWriter.Triangle("door_broken"));
            // a gate (server door 7) that slides 200 along x when open, a plain closed mover, a ship that is not a door
            _data.Write("Maps/门与船.json", "{\"maps\":{\"20_18\":[" +
                "{\"class\":\"L2Door\",\"actor\":\"gate\",\"file\":\"StaticMeshes/gate" + id + "/door.glb\",\"doorId\":7," +
                " \"l2\":[16000,16000,0],\"openPos\":[200,0,0],\"scale\":[1,1,1]," +
                " \"props\":{\"KeyPos[0]\":[[0,0,10]],\"MoveTime\":2,\"MeshGrade[3]\":\"gate" + id + ".door_broken\"}}," +
                "{\"class\":\"Mover\",\"actor\":\"hatch\",\"file\":\"StaticMeshes/gate" + id + "/door.glb\",\"l2\":[16100,16000,NaN],\"rotator\":[0,16384,0]}," +
                "{\"class\":\"L2Ship\",\"actor\":\"boat\",\"file\":\"StaticMeshes/gate" + id + "/door.glb\",\"l2\":[0,0,0]}]}}");
            _data.Write("Terrain/20_18/terrain.json", "{\"location\":[16384,16384,0],\"scale\":[128,128,76],\"size\":[2],\"control\":[],\"layers\":[]}");
            _data.Write("Terrain/20_18/height.r16", new byte[8]);

            using var net = new L2.Net.Game.GameClient();
            var session = new GameSession(net);
            session.WorldExtra.Doors[101] = new DoorObject { ObjectId = 101, DoorId = 7, Closed = false, Damage = 3 };
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetParent(_host.transform, false);
            var ws = _host.AddComponent<WorldStreamer>();
            ws.ClientData = _data.Dir;
            var doors = _host.AddComponent<DoorView>();
            doors.ClientData = _data.Dir; doors.Streamer = ws; doors.S = session; doors.Cam = cam;
            Engine.Frame();                 // Start: the door table is read in the background
            ws.LoadNow(20, 18);
            Assert.True(Engine.FramesUntil(() => doors.Placed == 2));
            Assert.Equal(0, doors.Failed);
            Engine.Frame();                 // the replaced grade-0 model is destroyed at the end of a frame

            var gate = _host.transform.Find("门 gate #7");
            var hatch = _host.transform.Find("门 hatch");
            Assert.NotNull(gate); Assert.NotNull(hatch);
            // the server has the gate open: it stands at BasePos(l2) + openPos at once, not closed + swing
            Assert.Equal(WorldCoords.ToUnity(16200f, 16000f, 0f), gate.localPosition);
            // damage grade 3 swaps in the broken mesh
            Assert.Equal("door_broken#0", gate.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.name);
            // a door without a server id stays closed at l2 + KeyPos[0]; NaN in the file reads as 0
            Assert.Equal(WorldCoords.ToUnity(16100f, 16000f, 0f), hatch.localPosition);
            Vector3 facing = hatch.localRotation * Vector3.forward;   // rotator yaw 16384 = a quarter turn
            Assert.Equal(1f, facing.x, 3);
            Assert.Null(_host.transform.Find("门 boat"));

            ws.Unload("20_18");
            Engine.Frame();
            Assert.Null(_host.transform.Find("门 hatch"));
        }
    }
}
