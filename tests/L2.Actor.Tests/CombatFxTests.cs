/*
 * Feeds three NPCs and one soulshot attack, which hits 5202 and misses 5203, through a loopback
 * connection into ActorDirector and CombatFx, then checks that the single hit splash waits for the
 * hit delay and where it lands.
 */
using System;
using L2.Actor.Effects;
using L2.Actor.Presence;
using L2.World.Coords;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>Hit visuals of a swing, with CombatFx wired as GameScreen wires it.</summary>
    [Collection("engine")]
    public class CombatFxTests : IDisposable
    {
        public void Dispose() => Engine.Reset();

        [Fact]
        public void A_landed_soulshot_swing_splashes_on_its_target_after_the_hit_delay_and_a_miss_shows_nothing()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var fx = Engine.Make("战斗特效").AddComponent<CombatFx>();
            fx.Init(net.S, dir, Engine.Data);
            Engine.Frames(2);
            // Each Feed is paired with a condition the client must reach, here that the new NPC's
            // view exists.
            net.Feed(Loopback.NpcInfo(5201, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5201));
            net.Feed(Loopback.NpcInfo(5202, 20101, 300, 0, 0), () => dir.Views.ContainsKey(5202));
            net.Feed(Loopback.NpcInfo(5203, 20101, 0, 300, 0), () => dir.Views.ContainsKey(5203));

            // Flags 0x13: soulshot, grade 3. 5203 is missed (0x80).
            net.Feed(Loopback.Attack(5201, 5202, 0x13, 5203), () => net.S.World.All[5201].LastMoveKind == "Attack");
            // One frame after the attack the hit delay has not passed, so no splash exists yet.
            Engine.Frames(1);
            Assert.Empty(Engine.Fx(CombatFx.HitFx));
            Engine.Seconds(fx.HitDelay);
            Engine.Frames(1);

            // One splash in all: it is expected at 5202, 300 from the attacker at the origin, and
            // none at the missed 5203.
            var splash = Assert.Single(Engine.Fx(CombatFx.HitFx));
            // On the hit target at body height, pushed 0.6 × radius (8) toward the attacker.
            var p = splash.transform.position;
            var want = WorldCoords.ToUnity(300, 0, 23) + Vector3.back * 4.8f;
            Assert.True((p - want).magnitude < 0.01f, p + " vs " + want);
            Assert.Single(Engine.Fx("e_u508_c"));
        }
    }
}
