using System;
using L2.Actor.Effects;
using L2.Actor.Presence;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>Skill sounds, which CombatFx.Init brings up from Sounds/技能声音.tsv and the sound pack.</summary>
    [Collection("engine")]
    public class SkillSoundsTests : IDisposable
    {
        public void Dispose() => Engine.Reset();

        [Fact]
        public void A_skill_use_sounds_at_the_caster_at_once_and_at_the_target_on_release_with_the_nearest_lower_levels_row()
        {
            using var net = new Loopback();
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Init(net.S, null);
            Engine.Make("战斗特效").AddComponent<CombatFx>().Init(net.S, dir, Engine.Data);
            Engine.Frames(2);
            net.Feed(Loopback.NpcInfo(5121, 20101, 0, 0, 0), () => dir.Views.ContainsKey(5121));
            net.Feed(Loopback.NpcInfo(5122, 20101, 300, 0, 0), () => dir.Views.ContainsKey(5122));
            var caster = dir.Views[5121].transform;
            var target = dir.Views[5122].transform;

            // Level 3 has no row of its own: level 1's is used.
            net.Feed(Loopback.MagicSkillUse(5121, 5122, 1179, 200, 0, 0, 0, 300, 0, 0, level: 3), () => caster.Find("技能声音 skill.cast") != null);
            var cast = caster.Find("技能声音 skill.cast").GetComponent<AudioSource>();
            Assert.Equal(128f / 255f, cast.volume, 3);
            Assert.Null(target.Find("技能声音 skill.hit"));

            Engine.Seconds(0.3f);
            Assert.NotNull(target.Find("技能声音 skill.hit"));
        }
    }
}
