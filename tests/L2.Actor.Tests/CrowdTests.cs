/*
 * Drives ActorDirector with a CrowdLod through loopback packets and checks what the crowd shows:
 * race rigs and their clips for standing, dying, running, jumping and casting, a two-handed sword
 * on its bone, a shirt replacing a body part, an NPC model against a pillar, a mount, an enchant
 * glow and a hero aura. Each test feeds packets, then runs frames or seconds of the engine before
 * it asserts.
 */
using System;
using L2.Actor.Presence;
using UnityEngine;
using Xunit;

namespace L2.Actor.Tests
{
    /// <summary>
    /// GameScreen's way: the director puts players and modelled NPCs on the people crowd, with
    /// race rigs, weapons, armour and NPC models read from the client data folder.
    /// </summary>
    [Collection("engine")]
    public class CrowdTests : IDisposable
    {
        public void Dispose() => Engine.Reset();

        /// <summary>
        /// The crowd gets its camera and the director its crowd before Init, and frames run before
        /// and after, so all three are running before the first packet is fed.
        /// </summary>
        static ActorDirector CrowdDirector(Loopback net)
        {
            Engine.Frames(1);
            var cam = Engine.Make("镜头").AddComponent<Camera>();
            // Actors in these tests spawn near the world origin, 200 units along z from this
            // camera.
            cam.transform.position = new Vector3(0f, 50f, -200f);
            var crowd = Engine.Make("人物").AddComponent<CrowdLod>();
            crowd.Cam = cam;
            var dir = Engine.Make("角色们").AddComponent<ActorDirector>();
            dir.Crowd = crowd;
            dir.Init(net.S, null);
            Engine.Frames(2);
            return dir;
        }

        [Fact]
        public void A_player_stands_on_its_race_rig_and_falls_then_lies_with_its_death_clips()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            net.Feed(Loopback.CharInfo(7101, "战士", 0, 0, 0), () => dir.Views.ContainsKey(7101));
            Engine.Frames(2);
            var lod = dir.Views[7101].Lod;
            Assert.True(lod.Orig.gameObject.activeSelf);
            Assert.Equal("Wait", lod.Orig.Current);

            // Death plays on the frame after the die packet; within 0.7 s the rig has moved on to
            // DeathWait.
            net.Feed(Loopback.Die(7101), () => net.S.World.All[7101].IsDead);
            Engine.Frames(1);
            Assert.Equal("Death", lod.Orig.Current);
            Engine.Seconds(0.7f);
            Assert.Equal("DeathWait", lod.Orig.Current);
        }

        [Fact]
        public void A_running_jump_keeps_its_airborne_clip()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            net.Feed(Loopback.CharInfo(7107, "跳的人", 0, 0, 0), () => dir.Views.ContainsKey(7107));
            // The move target is 2000 away, so the player is still running when the jump starts.
            net.Feed(Loopback.MoveToLocation(7107, 2000, 0, 0, 0, 0, 0), () => net.S.World.All[7107].Moving);
            Engine.Frames(2);
            var v = dir.Views[7107];
            Assert.Equal("Run", v.Lod.Orig.Current);

            // Falling must take over from Run even though the move goes on.
            v.Jump(1);
            Engine.Frames(2);
            Assert.Equal("Falling", v.Lod.Orig.Current);
        }

        [Fact]
        public void A_two_handed_sword_goes_to_the_right_hand_and_sets_the_two_handed_stance()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            // 2369 is the sword with handness 2 in the weapon index the tests write.
            net.Feed(Loopback.CharInfo(7102, "剑士", 0, 0, 0, rightHand: 2369), () => dir.Views.ContainsKey(7102));
            Engine.Frames(2);
            var orig = dir.Views[7102].Lod.Orig;
            var hand = orig.Bones["Weapon_R_Bone"];
            Assert.Equal("武器 sword", Assert.Single(hand.GetComponentsInChildren<Transform>(true), t => t.parent == hand).name);
            // The two-handed stance shows as the fighter rig's Wait_2HS clip instead of Wait.
            Assert.Equal("Wait_2HS", orig.Current);
        }

        [Fact]
        public void A_worn_shirt_replaces_the_bodys_own_upper_part_once_the_rig_is_shown()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            // 1101 maps to the shirt_u part in the fighter's armour pack.
            net.Feed(Loopback.CharInfo(7103, "穿衣", 0, 0, 0, chest: 1101), () => dir.Views.ContainsKey(7103));
            var orig = dir.Views[7103].Lod.Orig;
            // The rig is dressed when the crowd first shows it.
            Assert.False(orig.gameObject.activeSelf);
            Assert.False(orig.Parts.ContainsKey("装备:shirt_u"));
            Engine.Frames(2);
            // After two frames the crowd has shown the rig, so the shirt is on and the body's own
            // fighter_u upper part is hidden.
            Assert.True(orig.Parts["装备:shirt_u"].gameObject.activeSelf);
            Assert.False(orig.Parts["fighter_u"].gameObject.activeSelf);
        }

        [Fact]
        public void An_indexed_npc_wears_its_model_and_an_unindexed_one_stands_as_a_pillar()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            // 20130 is indexed as wolf.glb; 20131 has no entry in the NPC index.
            net.Feed(Loopback.NpcInfo(5401, 20130, 0, 0, 0), () => dir.Views.ContainsKey(5401));
            net.Feed(Loopback.NpcInfo(5402, 20131, 50, 0, 0), () => dir.Views.ContainsKey(5402));

            var wolf = dir.Views[5401];
            Assert.Equal("wolf", wolf.Lod.Orig.name);
            Assert.Contains(wolf.Lod, dir.Crowd.Actors);
            var other = dir.Views[5402];
            // Without a model the NPC gets no crowd entry, only a pillar as its first child.
            Assert.Null(other.Lod);
            Assert.Equal("柱子", other.transform.GetChild(0).name);
        }

        [Fact]
        public void A_rider_sits_on_the_mount_model_at_saddle_height_and_comes_down_when_dismounting()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            Engine.Make("坐骑").AddComponent<L2.Actor.Effects.MountFx>().Init(net.S, dir);
            net.Feed(Loopback.CharInfo(7104, "骑手", 0, 0, 0), () => dir.Views.ContainsKey(7104));
            var v = dir.Views[7104];

            // The mount id 20130 is the wolf model, so the mount rig is built from it.
            net.Feed(Loopback.Ride(7104, true, 20130), () => net.S.RideFish.Mounts.ContainsKey(7104));
            Engine.Frames(2);
            var mount = v.transform.Find("坐骑 20130").GetComponent<L2.Actor.Model.CharacterRig>();
            Assert.Equal("Wait", mount.Current);
            // The wolf stands 10 high; the rider sits at 0.55 of that.
            Assert.Equal(5.5f, v.Lod.transform.localPosition.y, 3);

            net.Feed(Loopback.Ride(7104, false, 0), () => !net.S.RideFish.Mounts.ContainsKey(7104));
            Engine.Frames(2);
            // A destroyed engine object compares equal to null through its == operator while the
            // reference stays set, so Assert.Null would not see the removal.
            Assert.True(mount == null);
            // The rider's crowd entry returns to the view's own origin.
            Assert.Equal(Vector3.zero, v.Lod.transform.localPosition);
        }

        [Fact]
        public void A_weapon_enchanted_to_plus_7_carries_its_glow_and_loses_it_when_the_level_drops()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            Engine.Make("强化光").AddComponent<L2.Actor.Effects.EnchantGlow>().Init(net.S, dir);
            // Weapon 2369 names c_u_glow in the weapon effect file, and +7 is enough to show it.
            net.Feed(Loopback.CharInfo(7105, "强化", 0, 0, 0, rightHand: 2369, enchant: 7), () => dir.Views.ContainsKey(7105));
            Engine.Frames(3);
            var sword = dir.Views[7105].Lod.Orig.Bones["Weapon_R_Bone"].Find("武器 sword");
            Assert.NotNull(sword.Find("强化光 c_u_glow"));

            // Resending the same player at +6 removes the glow within 0.6 s.
            net.Feed(Loopback.CharInfo(7105, "强化", 0, 0, 0, rightHand: 2369, enchant: 6), () => ((L2.State.Objects.PlayerObject)net.S.World.All[7105]).WeaponEnchant == 6);
            Engine.Seconds(0.6f);
            Assert.Null(sword.Find("强化光 c_u_glow"));
        }

        [Fact]
        public void A_hero_nearby_wears_the_hero_aura_and_loses_it_with_the_title()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            Engine.Make("英雄光环").AddComponent<L2.Actor.Effects.HeroAura>().Init(net.S, dir, Engine.Data);
            // The hero flag brings the aura, which is in place 0.6 s later.
            net.Feed(Loopback.CharInfo(7106, "英雄", 0, 0, 0, enchant: 0, hero: true), () => dir.Views.ContainsKey(7106));
            var v = dir.Views[7106];
            Engine.Seconds(0.6f);
            Assert.NotNull(v.transform.Find("英雄光环"));

            // The same player sent without hero: true clears the flag, and the aura goes.
            net.Feed(Loopback.CharInfo(7106, "英雄", 0, 0, 0, enchant: 0), () => !((L2.State.Objects.PlayerObject)net.S.World.All[7106]).Hero);
            Engine.Seconds(0.6f);
            Assert.Null(v.transform.Find("英雄光环"));
        }

        [Fact]
        public void An_actor_with_only_a_fine_rig_shows_it_up_close()
        {
            // No packets or director here: the crowd is handed a built rig directly.
            var cam = Engine.Make("镜头").AddComponent<Camera>();
            // Inside the band where the fine rig fades out and the original one would fade in.
            cam.transform.position = new Vector3(0f, 25f, -0.9f * L2.World.Render.DisplayTiers.Current.CharFine);
            var crowd = Engine.Make("人物").AddComponent<CrowdLod>();
            crowd.Cam = cam;
            var fine = L2.Actor.Model.CharacterRig.Build(Glb.Rig("Wait"), "细模");
            fine.transform.SetParent(crowd.transform, false);
            // The fine rig is passed with null beside it, leaving the actor without an original
            // rig.
            var a = crowd.Add(crowd.transform, fine, null, "细");
            Engine.Frames(2);
            // Even where the original would fade in, the actor stays on the 加细 tier.
            Assert.Equal("加细", a.TierName);
        }

        [Fact]
        public void A_monsters_spell_plays_its_mid_cast_clip_for_the_cast_time_then_its_end_clip()
        {
            using var net = new Loopback();
            var dir = CrowdDirector(net);
            net.Feed(Loopback.NpcInfo(5601, 20130, 0, 0, 0), () => dir.Views.ContainsKey(5601));
            Engine.Frames(2);
            var orig = dir.Views[5601].Lod.Orig;
            Assert.Equal("Wait", orig.Current);

            // 1.5 s of casting picks the mid-length cast clip.
            net.Feed(Loopback.MagicSkillUse(5601, 0, 1234, 1500, 0, 0, 0, 0, 0, 0), () => orig.Current == "CastMid");
            // At 1.2 s, short of the 1.5 s cast, the mid-cast clip still plays; by 1.7 s it has
            // ended and MagicShot has taken over.
            Engine.Seconds(1.2f);
            Assert.Equal("CastMid", orig.Current);
            Engine.Seconds(0.5f);
            Assert.Equal("MagicShot", orig.Current);
        }
    }
}
