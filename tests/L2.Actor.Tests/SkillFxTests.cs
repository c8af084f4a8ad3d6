using System;
using L2.Actor.Effects;
using L2.Actor.Presence;
using L2.World.Coords;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>
    /// Skill visuals as GameScreen wires them: CombatFx.Init with the client data folder, which
    /// builds SkillFx from Effects/技能特效.json and the effect library from Effects/特效.json.
    /// </summary>
    [Collection("engine")]
    public class SkillFxTests : IDisposable
    {
        public void Dispose() => Engine.Reset();

        [Fact]
        public void A_skill_use_shows_its_cast_effect_on_the_caster_then_its_hit_effect_on_the_target()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var fx = Engine.Make("战斗特效").AddComponent<CombatFx>();
            fx.Init(net.S, dir, Engine.Data);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5101, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5101));
            net.Feed(Loopback.NpcInfo(5102, 20101, 300, 0, 0), () => dir.Views.ContainsKey(5102));

            net.Feed(Loopback.MagicSkillUse(5101, 5102, 1177, 1000, 0, 0, 0, 300, 0, 0), () => SkillFx.Instance.BusyUntil(5101) > 0f);
            Engine.Frames(1);
            var cast = Assert.Single(Engine.Fx("t_cast"));
            // The body-height point of the caster: its feet plus the collision height (23).
            Assert.Equal(WorldCoords.ToUnity(0, 0, 23), cast.transform.position);
            Assert.Empty(Engine.Fx("t_hit"));

            Engine.Seconds(1.2f);
            Assert.Empty(Engine.Fx("t_cast"));
            var hit = Assert.Single(Engine.Fx("t_hit"));
            Assert.Equal(WorldCoords.ToUnity(300, 0, 23), hit.transform.position);
        }

        [Fact]
        public void A_cast_started_before_the_previous_one_ends_keeps_its_cast_effect_for_its_own_time()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var fx = Engine.Make("战斗特效").AddComponent<CombatFx>();
            fx.Init(net.S, dir, Engine.Data);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5121, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5121));

            net.Feed(Loopback.MagicSkillUse(5121, 0, 1177, 1000, 0, 0, 0, 0, 0, 0), () => SkillFx.Instance.BusyUntil(5121) > 0f);
            Engine.Seconds(0.5f);
            float first = SkillFx.Instance.BusyUntil(5121);
            net.Feed(Loopback.MagicSkillUse(5121, 0, 1177, 1000, 0, 0, 0, 0, 0, 0), () => SkillFx.Instance.BusyUntil(5121) > first);
            // Past the first cast's end, well inside the second's.
            Engine.Seconds(0.7f);
            Assert.Single(Engine.Fx("t_cast"));
        }

        [Fact]
        public void A_skill_borrows_effects_only_at_its_mapped_level_and_one_without_effects_still_keeps_the_caster_busy()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            var fx = Engine.Make("战斗特效").AddComponent<CombatFx>();
            fx.Init(net.S, dir, Engine.Data);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5111, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5111));
            net.Feed(Loopback.NpcInfo(5112, 20101, 0, 900, 0), () => dir.Views.ContainsKey(5112));

            // 1178 at level 1 has no effects of its own and no borrowing: nothing shows, yet the
            // caster counts as busy for the cast time.
            float before = Time.time;
            net.Feed(Loopback.MagicSkillUse(5112, 0, 1178, 800, 0, 900, 0, 0, 900, 0), () => SkillFx.Instance.BusyUntil(5112) > 0f);
            Engine.Frames(1);
            Assert.Empty(Engine.Fx("t_cast"));
            Assert.Equal(0.8f, SkillFx.Instance.BusyUntil(5112) - before, 3);

            // At level 3 it borrows 1177's effects.
            net.Feed(Loopback.MagicSkillUse(5111, 0, 1178, 800, 0, 0, 0, 0, 0, 0, level: 3), () => SkillFx.Instance.BusyUntil(5111) > 0f);
            Engine.Frames(1);
            Assert.Equal(WorldCoords.ToUnity(0, 0, 23), Assert.Single(Engine.Fx("t_cast")).transform.position);
        }
    }
}
