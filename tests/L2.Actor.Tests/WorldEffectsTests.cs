using System;
using L2.Actor.Effects;
using L2.Actor.Presence;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>
    /// The world-event visuals GameScreen adds once the opening actors are in: earthquakes,
    /// the scripted camera, the day/night light, the scene player and fishing floats.
    /// </summary>
    [Collection("engine")]
    public class WorldEffectsTests : IDisposable
    {
        public void Dispose() => Engine.Reset();

        static Camera NewCamera(Vector3 at)
        {
            var cam = Engine.Make("镜头").AddComponent<Camera>();
            cam.transform.position = at;
            return cam;
        }

        [Fact]
        public void A_near_earthquake_shakes_the_camera_and_leaves_it_where_it_was_while_a_far_one_is_not_felt()
        {
            using var net = new Loopback();
            var cam = NewCamera(new Vector3(0f, 100f, 0f));
            var fx = Engine.Make("世界小事件").AddComponent<WorldEventsFx>();
            fx.Cam = cam;
            fx.Init(net.S, null);

            int quakes = 0;
            net.S.Events.Quake += (x, y, z, i, d) => quakes++;
            var home = new Vector3(0f, 100f, 0f);
            net.Feed(Loopback.Earthquake(0, 9000, 0, 20, 1), () => quakes == 1);
            Engine.Frames(3);
            Assert.Equal(home, cam.transform.position);

            net.Feed(Loopback.Earthquake(0, 0, 0, 20, 1), () => quakes == 2);
            Engine.Frames(1);
            Assert.NotEqual(home, cam.transform.position);
            Engine.Seconds(1.3f);
            Assert.True((cam.transform.position - home).magnitude < 1e-3f, cam.transform.position.ToString());
        }

        [Fact]
        public void The_scripted_camera_turns_to_its_target_and_gives_the_camera_back_afterwards()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5301, 20101, 1000, 0, 0), () => dir.Views.ContainsKey(5301));
            var cam = NewCamera(new Vector3(0f, 50f, 0f));
            var home = cam.transform.rotation;
            var sc = Engine.Make("过场镜头").AddComponent<SpecialCameraFx>();
            sc.Cam = cam;
            sc.Init(net.S, dir);

            net.Feed(Loopback.SpecialCamera(5301, 200, 0, 10, 0, 600), () => net.S.Events.SpecialCam);
            Engine.Frames(1);
            // The shot looks at the target's head point (40 above its feet) from 200 away.
            var center = WorldCoords.ToUnity(1000, 0, 40);
            Assert.Equal(200f, (center - cam.transform.position).magnitude, 2);
            Assert.True(Vector3.Angle(cam.transform.forward, center - cam.transform.position) < 0.5f);

            Engine.Seconds(0.8f);
            Assert.Equal(new Vector3(0f, 50f, 0f), cam.transform.position);
            Assert.Equal(home, cam.transform.rotation);
            Assert.False(net.S.Events.SpecialCam);
        }

        [Fact]
        public void The_scripted_camera_holds_still_when_its_target_has_no_model()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var cam = NewCamera(new Vector3(0f, 50f, 0f));
            var sc = Engine.Make("过场镜头").AddComponent<SpecialCameraFx>();
            sc.Cam = cam;
            sc.Init(net.S, dir);

            net.Feed(Loopback.SpecialCamera(5399, 200, 0, 10, 0, 600), () => net.S.Events.SpecialCam);
            Engine.Frames(1);
            var at = cam.transform.position;
            Engine.Frames(3);
            Assert.Equal(at, cam.transform.position);
        }

        [Fact]
        public void Night_dims_and_tints_the_sun_and_removing_the_component_gives_the_daylight_back()
        {
            using var net = new Loopback();
            var sun = Engine.Make("太阳").AddComponent<Light>();
            sun.color = Color.white;
            sun.intensity = 2f;
            var dn = Engine.Make("日夜变化").AddComponent<DayNight>();
            dn.Init(net.S, sun);

            net.Feed(Loopback.GameTime(2 * 60), () => net.S.Map.HasTime);
            Engine.Frames(1);
            Assert.Equal(0.7f, sun.intensity, 3);
            Assert.Equal(new Color(0.45f, 0.55f, 0.85f), sun.color);

            UnityEngine.Object.Destroy(dn.gameObject);
            Engine.Frames(1);
            Assert.Equal(2f, sun.intensity);
            Assert.Equal(Color.white, sun.color);
        }

        [Fact]
        public void A_server_scene_plays_on_the_top_tier_without_ui_then_gives_all_back_and_reports_its_end()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var cam = NewCamera(new Vector3(0f, 80f, 0f));
            // Wired as GameScreen wires it.
            var scp = Engine.Make("过场动画").AddComponent<ScenePlayer>();
            scp.Cam = cam;
            scp.ClientData = Engine.Data;
            scp.Dir = dir;
            scp.Init(net.S);
            bool uiHidden = false;
            scp.HideUi = on => uiHidden = on;
            scp.SendEndPacket = id => net.S.Net.Send(new L2.Net.Wire.PacketWriter().C(208).H(0x5B).D(id).ToArray());
            int tier = DisplayTiers.Index;

            // GameScreen starts it from Events.SceneStart; the Ex 0x99 that would raise that is
            // bound again later by ScreenPackets (to the movie end), so the call is made here.
            scp.Play(7, true);
            Engine.Frames(1);
            Assert.True(uiHidden);
            Assert.Equal(DisplayTiers.All.Length - 1, DisplayTiers.Index);

            // Items end at 200 ms; the scene stops 300 + 200 ms later.
            Engine.Seconds(0.9f);
            Assert.False(ScenePlayer.Playing);
            Assert.False(uiHidden);
            Assert.Equal(tier, DisplayTiers.Index);
            Assert.Equal(new Vector3(0f, 80f, 0f), cam.transform.position);
            Assert.Equal(new byte[] { 0xD0, 0x5B, 0x00, 7, 0, 0, 0 }, net.Receive());

            // A scene with no script is reported as ended at once.
            scp.Play(8, true);
            Assert.Equal(new byte[] { 0xD0, 0x5B, 0x00, 8, 0, 0, 0 }, net.Receive());
            DisplayTiers.ClearEye();
        }

        [Fact]
        public void A_scene_shot_on_an_absent_actor_holds_the_camera_still()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var cam = NewCamera(new Vector3(0f, 80f, 0f));
            var scp = Engine.Make("过场动画").AddComponent<ScenePlayer>();
            scp.Cam = cam;
            scp.ClientData = Engine.Data;
            scp.Dir = dir;
            scp.Init(net.S);

            scp.Play(9, true);
            Engine.Frames(2);
            var at = cam.transform.position;
            Engine.Frames(3);
            Assert.Equal(at, cam.transform.position);
            scp.Stop(false);
            DisplayTiers.ClearEye();
        }

        [Fact]
        public void A_fishers_float_sits_on_the_water_with_a_line_to_the_rod_splashes_when_hooked_and_goes_at_the_end()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var fishing = Engine.Make("钓鱼画面").AddComponent<FishingFx>();
            fishing.Init(net.S, dir);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5501, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5501));

            net.Feed(Loopback.FishingStart(5501, 200, 0, -40), () => net.S.RideFish.Floats.ContainsKey(5501));
            Engine.Frames(1);
            var bob = fishing.transform.Find("钓鱼浮标");
            // Resting, it only rocks by 0.8 on the water.
            Assert.True((bob.position - WorldCoords.ToUnity(200, 0, -40)).magnitude <= 0.81f, bob.position.ToString());
            Assert.True(bob.GetComponent<LineRenderer>().enabled);
            var splash = bob.Find("水花").GetComponent<ParticleSystem>();
            Assert.False(splash.emission.enabled);

            net.Feed(Loopback.FishingHooked(5501), () => net.S.RideFish.Hooked.Contains(5501));
            Engine.Frames(1);
            Assert.True(splash.emission.enabled);

            net.Feed(Loopback.FishingEnd(5501), () => !net.S.RideFish.Floats.ContainsKey(5501));
            Engine.Frames(1);
            Assert.Null(fishing.transform.Find("钓鱼浮标"));
        }
    }
}
