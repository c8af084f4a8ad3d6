using System;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.World.Coords;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>
    /// The director as the world pilot screen wires it (no crowd: players on a plain rig from the
    /// player model, everything else a pillar), fed server messages over loopback while frames
    /// run. The jump motion table is a blank placeholder, so jumps take the plain arc.
    /// </summary>
    [Collection("engine")]
    public class ActorDirectorTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test; Reset destroys the objects and effects the test left
        /// and runs one frame, so no view or effect leaks into the next test.
        /// </summary>
        public void Dispose() => Engine.Reset();

        /// <summary>
        /// The idle and death assertions compare rig.Current with these clip names, so they must
        /// match the clips the rig picks.
        /// </summary>
        static readonly byte[] PlayerGlb = Glb.Rig("Wait_1HS_MFighter", "Walk_1HS_MFighter", "Run_1HS_MFighter", "Death_MFighter");

        /// <summary>
        /// The director hangs on an object made through Engine.Make, so Reset destroys it; a null
        /// playerGlb skips the player model.
        /// </summary>
        static ActorDirector Director(Loopback net, byte[] playerGlb = null)
        {
            Engine.Frames(1);
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, playerGlb);
            Engine.Frames(2);   // the opening burst (empty here) runs out
            return dir;
        }

        [Fact]
        public void An_npc_appears_at_its_converted_position_and_walks_toward_its_move_target()
        {
            using var net = new Loopback();
            var dir = Director(net);
            // Feed returns only once the view exists, so indexing Views right after is safe; it
            // throws after five seconds otherwise.
            net.Feed(Loopback.NpcInfo(5001, 20101, 1000, 2000, -300), () => dir.Views.ContainsKey(5001));
            var v = dir.Views[5001];
            Assert.Same(net.S.World.All[5001], v.Obj);
            // The view sits at the converted position as soon as it spawns, before any frame runs.
            Assert.Equal(WorldCoords.ToUnity(1000, 2000, -300), v.transform.localPosition);

            // The destination (1400, 2000, -300) comes first and the current position (1000, 2000,
            // -300) second; only world x changes, so scene x stays 2000.
            net.Feed(Loopback.MoveToLocation(5001, 1400, 2000, -300, 1000, 2000, -300), () => net.S.World.All[5001].Moving);
            Engine.Frames(10);
            var p = v.transform.localPosition;
            // East in the world is +z in the scene: the body glides that way, not yet there.
            Assert.True(p.z > 1000f && p.z < 1400f, "z " + p.z);
            Assert.Equal(2000f, p.x, 3);
        }

        [Fact]
        public void A_player_who_dies_plays_the_death_clip_instead_of_the_idle_one()
        {
            using var net = new Loopback();
            var dir = Director(net, PlayerGlb);
            net.Feed(Loopback.CharInfo(7001, "旁人", 500, 600, 0), () => dir.Views.ContainsKey(7001));
            // One frame lets the new rig start its idle clip.
            Engine.Frames(1);
            var rig = dir.Views[7001].GetComponentsInChildren<CharacterRig>(true)[0];
            Assert.Equal("Wait_1HS_MFighter", rig.Current);

            net.Feed(Loopback.Die(7001), () => net.S.World.All[7001].IsDead);
            Engine.Frames(1);
            Assert.Equal("Death_MFighter", rig.Current);
        }

        [Fact]
        public void An_object_that_leaves_the_world_loses_its_view()
        {
            using var net = new Loopback();
            var dir = Director(net);
            net.Feed(Loopback.NpcInfo(5002, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5002));
            var go = dir.Views[5002].gameObject;
            net.Feed(Loopback.DeleteObject(5002), () => !dir.Views.ContainsKey(5002));
            Engine.Frames(1);
            // A destroyed engine object compares equal to null once the frame has run.
            Assert.True(go == null);
            // The view was the director's child, so none remain.
            Assert.Equal(0, dir.transform.childCount);
        }

        [Fact]
        public void Players_met_during_the_opening_burst_wait_for_the_npcs_and_spawn_once()
        {
            using var net = new Loopback();
            // Twelve NPCs known before Init: the burst spawns four per frame.
            for (int i = 0; i < 12; i++)
            {
                int id = 6000 + i;
                net.Feed(Loopback.NpcInfo(id, 20101, i * 10, 0, 0), () => net.S.World.All.ContainsKey(id));
            }
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            int ready = 0;
            // Counts calls; the test expects exactly one.
            dir.InitialActorsReady = () => ready++;
            dir.Init(net.S, null);
            // Init spawns the first batch at once: 4 of the 12 NPCs.
            Assert.Equal(4, dir.Views.Count);
            // A player shows up mid-burst, and again (a second CharInfo) before the burst ends.
            net.Feed(Loopback.CharInfo(7002, "路人", 0, 0, 0), () => net.S.World.All.ContainsKey(7002));
            // Waiting for X == 10 makes sure the second CharInfo was handled too.
            net.Feed(Loopback.CharInfo(7002, "路人", 10, 0, 0), () => net.S.World.All[7002].X == 10);
            Assert.False(dir.Views.ContainsKey(7002));
            // The 8 NPCs left take two frames at four each; six frames leave room for the held
            // player.
            Engine.Frames(6);
            // 12 NPCs plus one player: the two CharInfos spawn a single view.
            Assert.Equal(13, dir.Views.Count);
            Assert.Equal(1, ready);
            Assert.Equal(13, dir.transform.childCount);
        }

        [Fact]
        public void A_position_far_from_the_drawn_body_snaps_instead_of_gliding()
        {
            using var net = new Loopback();
            var dir = Director(net);
            net.Feed(Loopback.NpcInfo(5003, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5003));
            var v = dir.Views[5003];
            // The server now says the NPC stands 500 east and is walking on from there.
            net.Feed(Loopback.MoveToLocation(5003, 900, 0, 0, 500, 0, 0), () => net.S.World.All[5003].Moving);
            Engine.Frames(1);
            // After one frame z is already at least 500, so the body jumped there rather than
            // gliding.
            Assert.True(v.transform.localPosition.z >= 500f, "z " + v.transform.localPosition.z);
            Assert.Equal(500f, v.LastSnap, 3);
        }

        [Fact]
        public void A_player_moving_through_deep_water_keeps_swimming()
        {
            using var net = new Loopback();
            var dir = Director(net, PlayerGlb);
            // The water rectangle spans ±5000 with its surface at z 200; the player walks at z 0,
            // below the surface.
            var sea = (System.Collections.Generic.Dictionary<string, object>)L2.Data.Common.MiniJson.Parse("{\"rect\":[-5000,-5000,5000,5000],\"z\":200}");
            L2.World.Map.WaterSurface.Build(Engine.Make("海").transform, sea, Engine.Data);
            net.Feed(Loopback.CharInfo(7004, "游的人", 0, 0, 0), () => dir.Views.ContainsKey(7004));
            net.Feed(Loopback.MoveToLocation(7004, 3000, 0, 0, 0, 0, 0), () => net.S.World.All[7004].Moving);
            var v = dir.Views[7004];
            // A swimmer cannot jump, on any frame.
            for (int i = 0; i < 4; i++)
            {
                Engine.Frames(1);
                // A jump is tried on every frame, and InAir must stay false each time.
                v.Jump(1);
                Assert.False(v.InAir, "frame " + i);
            }
        }

        [Fact]
        public void A_jump_with_no_motion_table_still_rises_and_lands()
        {
            using var net = new Loopback();
            var dir = Director(net, PlayerGlb);
            net.Feed(Loopback.CharInfo(7003, "跳的人", 0, 0, 0), () => dir.Views.ContainsKey(7003));
            var v = dir.Views[7003];
            v.Jump(1);
            Assert.True(v.InAir);
            Engine.Frames(3);
            Assert.True(v.transform.localPosition.y > 0f, "y " + v.transform.localPosition.y);
            // 1.2 seconds is long enough for the plain arc to come back down to y 0.
            Engine.Seconds(1.2f);
            Assert.False(v.InAir);
            Assert.Equal(0f, v.transform.localPosition.y, 3);
        }
    }
}
