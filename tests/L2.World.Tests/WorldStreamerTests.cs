/*
 * Runs WorldStreamer against a temporary client-data folder that WriteBlock fills for block 20_18
 * with terrain json, a 3×3 height map, a one-triangle glb model and a layout. Streamer attaches a
 * streamer to a host object after fixing the coordinate origin, so that positions the tests
 * compute with WorldCoords.ToUnity match the ones the streamer uses. The tests cover synchronous
 * loading and unloading, layout entries with failures or missing fields, shared-texture handover
 * during model preparation, a second coroutine load cancelling the first, distance-based hiding,
 * and animated water.
 */
using System;
using System.Linq;
using L2.World.Coords;
using L2.World.Map;
using L2.World.Render;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace L2.World.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so the engine and the static state
    /// these tests change are never touched by two tests at once.
    /// </summary>
    [Collection("engine")]
    public class WorldStreamerTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly GameObject _cam, _host;

        public WorldStreamerTests()
        {
            // The engine is started before any GameObject is created.
            Engine.Start();
            _cam = new GameObject("Camera");
            _cam.AddComponent<Camera>();
            _host = new GameObject("地图块");
        }

        public void Dispose()
        {
            Object.Destroy(_host);
            Object.Destroy(_cam);
            _data.Dispose();
        }

        /// <summary>
        /// Block 20_18 (L2 x 0..32768, y 0..32768): a 3×3 height grid centred on (16384, 16384)
        /// whose middle sample is one step (76/256 × 256) above the rest, and a layout placing
        /// one model the test wrote and one that does not exist.
        /// </summary>
        void WriteBlock(string model, string water = "[]", byte[] png = null)
        {
            // Fog color [51,102,153] divided by 255 is (0.2, 0.4, 0.6), which the load test
            // expects. A z scale of 76 over a location z of -100 sets the height range, and
            // samples are 128 units apart on x and y.
            _data.Write("Terrain/20_18/terrain.json",
                "{\"location\":[16384,16384,-100],\"scale\":[128,128,76],\"size\":[3]," +
                "\"fog\":{\"color\":[51,102,153]},\"control\":[],\"layers\":[],\"water\":" + water + "}");
            // Every sample is 32768, which maps to the base height of -100.
            var h = new ushort[9];
            for (int i = 0; i < 9; i++) h[i] = 32768;
            // Index 4 is the centre of the row-major 3×3 grid. Being 256 steps up adds 256/256 ×
            // 76 = 76, giving a height of -24.
            h[4] = 32768 + 256;
            var raw = new byte[18];
            // BlockCopy copies the ushorts as they lie in memory, 2 bytes each, so 9 samples fill
            // the 18 bytes of the .r16 file.
            Buffer.BlockCopy(h, 0, raw, 0, 18);
            _data.Write("Terrain/20_18/height.r16", raw);
            _data.Write("StaticMeshes/test/" + model + ".glb", GlbWriter.Triangle(model, png));
            // The first entry points at the model just written, placed at scale 2. The second
            // names a file that was never written, so it must count as a failure.
            _data.Write("Maps/20_18.json",
                "{\"objects\":[" +
                "{\"file\":\"StaticMeshes/test/" + model + ".glb\",\"l2\":[16500,16400,-20],\"rot\":[0,0,0,1],\"scale\":[2,2,2]}," +
                "{\"file\":\"StaticMeshes/test/" + model + "-missing.glb\",\"l2\":[16600,16400,-20],\"rot\":[0,0,0,1],\"scale\":[1,1,1]}]}");
        }

        WorldStreamer Streamer()
        {
            // The origin is the block centre, and every expected Unity position below is computed
            // from this same origin.
            WorldCoords.SetOrigin(16384, 16384, 0);
            var ws = _host.AddComponent<WorldStreamer>();
            ws.ClientData = _data.Dir;
            ws.Cam = _cam.GetComponent<Camera>();
            ws.Ring = 1;
            return ws;
        }

        [Fact]
        public void LoadNow_builds_the_terrain_and_places_the_layout_models_in_the_scene()
        {
            // A fresh GUID in the name keeps this model's prototype, its model + "_tex" shared
            // texture and its cache paths apart from those of any other test.
            string model = "box_" + Guid.NewGuid().ToString("N");
            WriteBlock(model, png: TestPng.Make(2, 2, 10, 20, 30, 255));
            var ws = Streamer();
            WorldStreamer.Block seen = null;
            ws.OnLoaded += b => seen = b;
            // Only 20_18 has files on disk, so 21_18 does not exist.
            Assert.True(ws.Exists(20, 18));
            Assert.False(ws.Exists(21, 18));

            var blk = ws.LoadNow(20, 18);

            Assert.Same(blk, seen);
            Assert.True(blk.Done);
            Assert.Same(blk, ws.Loaded["20_18"]);
            Assert.NotNull(blk.Terrain);
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f), blk.Terrain.FogColor.Value);
            // The centre sample sits at 32768 + 256, so -100 + 76 = -24.
            Assert.Equal(-24f, ws.HeightAt(16384, 16384).Value, 3);
            // One grid step of 128 back on both axes lands on a corner sample, which is at the
            // base height of -100.
            Assert.Equal(-100f, ws.HeightAt(16384 - 128, 16384 - 128).Value, 3);
            Assert.True(blk.Terrain.Root.activeInHierarchy);
            Assert.NotEmpty(blk.Terrain.Root.GetComponentsInChildren<MeshRenderer>(true));

            // one placed, the absent file counted and reported
            Assert.Equal(1, blk.Placer.Placed);
            Assert.Equal(1, blk.Placer.Failed);
            Assert.Contains(blk.Placer.Errors, e => e.Contains("-missing.glb"));
            var (go, proto) = blk.Placer.Instances.Single();
            Assert.Equal(WorldCoords.ToUnity(16500f, 16400f, -20f), go.transform.position);
            Assert.Equal(new Vector3(2, 2, 2), go.transform.localScale);
            Assert.True(go.activeInHierarchy);
            Assert.False(proto.activeInHierarchy);   // prototypes stay hidden
            var mesh = go.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
            // glTF is right-handed: x comes out mirrored
            Assert.Contains(new Vector3(-10, 0, 0), mesh.vertices);
            // the embedded image became the material's texture, and its decoded pixels went to the texture cache
            var tex = go.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial.mainTexture;
            Assert.Equal(model + "_tex", tex.name);
            Assert.Equal(2, tex.width);
            // The cache file is written some frames later, so the test polls across frames instead
            // of checking straight away.
            string cached = TexCache.PathFor(_data.Dir, "StaticMeshes/test/" + model + ".glb", 0, TexCache.Tag);
            Assert.True(Engine.FramesUntil(() => System.IO.File.Exists(cached)));
            Assert.NotNull(blk.Lod);

            // Unload must both remove the block from Loaded and leave its terrain root reading
            // null.
            ws.Unload("20_18");
            Assert.Empty(ws.Loaded);
            Assert.Null(blk.Terrain.Root);
        }

        [Fact]
        public void A_texture_shared_while_the_model_was_prepared_but_freed_before_Finish_is_decoded_from_the_model()
        {
            string model = "box_" + Guid.NewGuid().ToString("N");
            _data.Write("StaticMeshes/test/" + model + ".glb", GlbWriter.Triangle(model, TestPng.Make(2, 2, 10, 20, 30, 255)));
            // The texture is registered under the name the model's image will use, so Prepare
            // finds it already shared.
            SharedTex.Acquire(model + "_tex", () => new Texture2D(1, 1));
            var p = ModelPrep.Prepare(_data.Dir, "StaticMeshes/test/" + model + ".glb", TexCache.Tag);
            SharedTex.Release(model + "_tex");   // no cache file was written for it

            // With the shared texture gone and no cache file, Finish has to decode the image
            // embedded in the model again, so the 2-pixel width proves it did.
            var proto = ModelPrep.Finish(p);

            var tex = proto.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial.mainTexture;
            Assert.Equal(2, tex.width);
            // The prototype is released again so that a prototype built by this test is not left
            // behind.
            ModelPrep.Release(proto);
        }

        [Fact]
        public void A_layout_entry_without_rotation_or_scale_is_placed_and_the_rest_still_follow()
        {
            string model = "rock_" + Guid.NewGuid().ToString("N");
            WriteBlock(model);
            // The first entry has no rot or scale, while the second is complete and must still be
            // placed after it.
            _data.Write("Maps/20_18.json",
                "{\"objects\":[" +
                "{\"file\":\"StaticMeshes/test/" + model + ".glb\",\"l2\":[16500,16400,-20]}," +
                "{\"file\":\"StaticMeshes/test/" + model + ".glb\",\"l2\":[16700,16400,-20],\"rot\":[0,0,0,1],\"scale\":[2,2,2]}]}");
            var blk = Streamer().LoadNow(20, 18);

            Assert.Equal(2, blk.Placer.Placed);
            // The bare entry is found by its position, since both entries use the same model.
            var bare = blk.Placer.Instances.Select(i => i.go).Single(g => g.transform.position == WorldCoords.ToUnity(16500f, 16400f, -20f));
            // A missing scale comes out as the unit scale.
            Assert.Equal(Vector3.one, bare.transform.localScale);
        }

        [Fact]
        public void A_terrain_layer_without_uScale_still_loads_the_block()
        {
            WriteBlock("moss_" + Guid.NewGuid().ToString("N"));
            _data.Write("Terrain/_layers/grass.png", TestPng.Make(2, 2, 0, 128, 0, 255));
            // The layer gives only a texture and a size, with no uScale, and the load must still
            // finish with an active terrain root.
            _data.Write("Terrain/20_18/terrain.json",
                "{\"location\":[16384,16384,-100],\"scale\":[128,128,76],\"size\":[3],\"control\":[]," +
                "\"layers\":[{\"texture\":\"grass.png\",\"size\":[256]}],\"water\":[]}");
            var blk = Streamer().LoadNow(20, 18);

            Assert.NotNull(blk.Terrain);
            Assert.True(blk.Terrain.Root.activeInHierarchy);
        }

        [Fact]
        public void A_second_LoadAsync_stops_the_first_and_its_waiters_get_the_finished_block()
        {
            // 20_18 has terrain only; 21_18 has the same terrain and a layout, so it takes more steps.
            WriteBlock("pier_" + Guid.NewGuid().ToString("N"));
            // Moving the layout leaves 20_18 with terrain only.
            System.IO.File.Move(System.IO.Path.Combine(_data.Dir, "Maps", "20_18.json"), System.IO.Path.Combine(_data.Dir, "Maps", "21_18.json"));
            // 49152 is 32768 + 16384, the centre of the next block along x, which is why this
            // loads as block 21_18.
            _data.Write("Terrain/21_18/terrain.json",
                "{\"location\":[49152,16384,-100],\"scale\":[128,128,76],\"size\":[3],\"control\":[],\"layers\":[],\"water\":[]}");
            System.IO.File.Copy(System.IO.Path.Combine(_data.Dir, "Terrain", "20_18", "height.r16"), System.IO.Path.Combine(_data.Dir, "Terrain", "21_18", "height.r16"));
            var ws = Streamer();
            ws.BudgetMs = 0;   // one step a frame
            WorldStreamer.Block got = null;
            bool done = false;

            // The first load is started, then two loads of 21_18 follow. By the test's premise,
            // the later 21_18 load stops the first, and only the last one is given a callback.
            ws.StartCoroutine(ws.LoadAsync(20, 18, 16384, 16384));
            ws.StartCoroutine(ws.LoadAsync(21, 18, 49152, 16384));
            ws.StartCoroutine(ws.LoadAsync(21, 18, 49152, 16384, done: b => { got = b; done = true; }));

            // The waiter must receive the block that finished, which is the same one stored under
            // "21_18".
            Assert.True(Engine.FramesUntil(() => done));
            Assert.True(got.Done);
            Assert.Same(got, ws.Loaded["21_18"]);
        }

        [Fact]
        public void StaticLod_hides_a_small_placed_model_once_the_eye_is_past_its_tier_distance()
        {
            WriteBlock("post_" + Guid.NewGuid().ToString("N"));
            var ws = Streamer();
            var blk = ws.LoadNow(20, 18);
            var (go, _) = blk.Placer.Instances.Single();
            var r = go.GetComponentsInChildren<MeshRenderer>(true)[0];

            // An eye 100 units away keeps the model drawn in 3D.
            DisplayTiers.SetEye(go.transform.position + new Vector3(0, 0, 100));
            // The finally block clears the overridden eye even when an assertion fails, so later
            // tests in the collection start without it.
            try
            {
                Assert.True(Engine.FramesUntil(() => blk.Lod.On3D == 1));
                Assert.True(r.enabled);
                // a 10-unit triangle is far smaller than SmallR: it ends well inside the fog
                TierSet t = DisplayTiers.Current;
                // At 0.9 × FogEnd the eye is still inside the fog distance, but already past the
                // tier distance for a model this small.
                DisplayTiers.SetEye(go.transform.position + new Vector3(0, 0, t.FogEnd * 0.9f));
                Assert.True(Engine.FramesUntil(() => blk.Lod.Hidden == 1));
                Assert.False(r.enabled);
            }
            finally { DisplayTiers.ClearEye(); }
        }

        [Fact]
        public void Water_of_a_block_reports_its_surface_height_and_cycles_its_frames_until_the_block_goes()
        {
            // Only two of the three frames named below exist: gone.png is never written.
            _data.Write("Terrain/_water/w0.png", TestPng.Make(2, 2, 0, 0, 255, 255));
            _data.Write("Terrain/_water/w1.png", TestPng.Make(2, 2, 0, 255, 0, 255));
            // The water rect spans x from 17000 down to 16000 and y from 16000 to 17000, with its
            // surface at z -50.
            WriteBlock("buoy_" + Guid.NewGuid().ToString("N"),
                "[{\"rect\":[17000,16000,16000,17000],\"z\":-50,\"frames\":[\"w0.png\",\"w1.png\",\"gone.png\"],\"frameRate\":20,\"brush\":\"海\"}]");
            var ws = Streamer();
            var blk = ws.LoadNow(20, 18);

            // the rect was written reversed on x: still the same box
            Assert.Equal(-50f, WaterSurface.SurfaceZ(16500, 16500));
            // An x of 17500 lies outside 16000..17000, so there is no surface there.
            Assert.Null(WaterSurface.SurfaceZ(17500, 16500));
            var sea = blk.Terrain.Root.GetComponentsInChildren<WaterSurface>(true)[0];
            var mat = sea.GetComponent<MeshRenderer>().sharedMaterial;
            // The first frame appears some frames after loading, and the frame is then expected to
            // change to a different texture.
            Assert.True(Engine.FramesUntil(() => mat.mainTexture != null));
            var first = mat.mainTexture;
            Assert.True(Engine.FramesUntil(() => mat.mainTexture != first));

            ws.Unload("20_18");
            // Unity carries out Object.Destroy at the end of the frame, so one frame must pass
            // before the unloaded surface can stop reporting a height.
            Engine.Frame();
            Assert.Null(WaterSurface.SurfaceZ(16500, 16500));
        }
    }
}
